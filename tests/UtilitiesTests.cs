/*
 * Checks three plug-in helpers: the text built from an exception chain, the joining of two path
 * parts, and the fallback for a blank author name.
 */
using System;
using Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider;
using Xunit;

namespace SpiraSVN.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void DecodeException_GivesEachMessageOfTheChainAndTheStackTrace()
        {
            Exception thrown;
            // Thrown and caught so that StackTrace is filled; an exception that was never thrown
            // has no stack trace.
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                thrown = ex;
            }
            string message = Utilities.DecodeException(thrown);
            // The outer message comes first, then each inner one, each indented three spaces with
            // its type in brackets.
            Assert.StartsWith("Messages:" + Environment.NewLine + "   outer [System.InvalidOperationException]" + Environment.NewLine + "   inner [System.ArgumentException]", message);
            Assert.Contains("Stack Trace:" + Environment.NewLine + thrown.StackTrace.TrimEnd(), message);
            // Null gives an empty string, not an error.
            Assert.Equal("", Utilities.DecodeException(null));
        }

        [Fact]
        public void CombinePath_KeepsOneSeparator()
        {
            // Whatever slashes the two parts bring, exactly one joins them.
            Assert.Equal("a/b", Utilities.CombinePath("a", "b"));
            Assert.Equal("a/b", Utilities.CombinePath("a/", "b"));
            Assert.Equal("a/b", Utilities.CombinePath("a", "/b"));
            Assert.Equal("a/b", Utilities.CombinePath("a/", "/b"));
        }

        [Fact]
        public void GetSafeAuthorName_GivesADashForABlankName()
        {
            // Empty and null both give a dash; other names pass through unchanged.
            Assert.Equal("-", Utilities.GetSafeAuthorName(""));
            Assert.Equal("-", Utilities.GetSafeAuthorName(null));
            Assert.Equal("bob", Utilities.GetSafeAuthorName("bob"));
        }
    }
}
