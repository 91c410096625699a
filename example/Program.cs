// Stands in for the host program, which can't be had here: it loads the plug-in, initializes it
// with the connection from its command line, runs the one job named there and prints the result.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider;
using Branonor.SpiraTest.PlugIns;

static class Program
{
    static int Main(string[] args)
    {
        // Eight arguments are needed: connection URL, user, password, the four custom values and
        // the job name; anything after them belongs to the job.
        if (args.Length < 8)
        {
            Console.Error.WriteLine("usage: <url> <user> <password> <custom01 log to file> <custom02 trunk> <custom03 branches> <custom04 tags> <job> [job arguments]");
            return 2;
        }
        // Job arguments that were not given become empty strings, so a job still runs with "" in
        // place of a missing key.
        string Argument(int index) => index < args.Length ? args[index] : "";
        try
        {
            SpiraSVN plugIn = new SpiraSVN();
            // Both interface views refer to the same plug-in object, so the token from Initialize
            // fits calls through either view.
            IVersionControlPlugIn2 host = plugIn;
            IVersionControlPlugIn3 host3 = plugIn;
            // The token that Initialize returns must be passed to every later call; the
            // parameters, event log, cache folder and fifth custom value stay null.
            object token = host.Initialize(args[0], new NetworkCredential(args[1], args[2]), null, null, null, args[3], args[4], args[5], args[6], null);
            switch (args[7])
            {
                case "TestConnection":
                    // TestConnection does not use the token: it gets the full connection arguments
                    // again.
                    Print(host.TestConnection(args[0], new NetworkCredential(args[1], args[2]), null, null, null, args[3], args[4], args[5], args[6], null));
                    break;
                case "CheckIfCacheNeedsRefresh":
                    // The last cache date is always the current time.
                    Print(host3.CheckIfCacheNeedsRefresh(token, DateTime.Now, Argument(8)));
                    break;
                case "RetrieveBranches":
                    Print(host.RetrieveBranches(token));
                    break;
                case "RetrieveRevisions":
                    Print(host.RetrieveRevisions(token, Argument(8)));
                    break;
                case "RetrieveRevisionsSince":
                    // A missing date argument gives "", which DateTime.Parse rejects with a
                    // FormatException; the catch below reports it and exits with 1.
                    Print(host.RetrieveRevisionsSince(token, Argument(8), DateTime.Parse(Argument(9))));
                    break;
                case "RetrieveFilesForRevision":
                    Print(host.RetrieveFilesForRevision(token, Argument(8), Argument(9)));
                    break;
                case "RetrieveFolder":
                    Print(host.RetrieveFolder(token, Argument(8), Argument(9)));
                    break;
                case "RetrieveFolderFileHierarchy":
                    Print(host3.RetrieveFolderFileHierarchy(token, Argument(8), Argument(9)));
                    break;
                case "OpenFile":
                    // The job arguments are taken in this order: file key, revision key, branch
                    // key.
                    VersionControlFileStream file = host.OpenFile(token, Argument(8), Argument(9), Argument(10));
                    // The whole stream is read as text, decoded by StreamReader's default of
                    // UTF-8.
                    Console.WriteLine(new StreamReader(file.DataStream).ReadToEnd());
                    host.CloseFile(file);
                    break;
                default:
                    Console.Error.WriteLine("unknown job: " + args[7]);
                    return 2;
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including the plug-in's own, is reported by its message alone and
            // gives exit code 1.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // Prints a value, or each item of a list on a line of its own with its fields
    static void Print(object result)
    {
        // A list is printed item by item, each through this same method, so every item lands on
        // its own line.
        if (result is IEnumerable list)
        {
            foreach (object item in list)
            {
                Print(item);
            }
        }
        else if (result is bool)
        {
            Console.WriteLine(result);
        }
        else
        {
            // Each public property is written as name=value, e.g. "BranchKey=trunk,
            // IsDefault=True" for a branch.
            Console.WriteLine(string.Join(", ", result.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(result))));
        }
    }
}
