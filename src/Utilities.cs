using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider
{
	/// <summary>
	/// General utility functions used by the DLL
	/// </summary>
	public static class Utilities
	{
		/// <summary>
		/// Prepares an author name for display, or returns '-' if blank
		/// </summary>
		/// <param name="name">The author name to prepare</param>
		/// <returns>The string</returns>
		public static string GetSafeAuthorName(string name)
		{
			//Make sure we don't have a blank author
			if (!String.IsNullOrEmpty(name))
			{
				// Only null or empty is treated as blank; a name of spaces is returned as given.
				return name;
			}

			//Return a dash for a blank author
			return "-";
		}

		/// <summary>
		/// Combines a path and sub-path together, ensures we only have single '/' separators
		/// </summary>
		/// <param name="path">The first part of the path</param>
		/// <param name="subPath">The second or subpath</param>
		/// <returns>The complete path</returns>
		public static string CombinePath(string path1, string path2)
		{
			//Ensure there's only one separator, prefer the one specified
			if (!path1.EndsWith("/") && !path2.StartsWith("/"))
			{
				//Add a separator
				return path1 + "/" + path2;
			}
			//Both have a separator, so drop the second one
			if (path1.EndsWith("/") && path2.StartsWith("/"))
			{
				return path1 + path2.Substring(1);
			}
			//Use prefix as given
			return path1 + path2;
		}


        /// <summary>
        /// Gathers detailed error information from the inner exception
        /// and packages into a error message
        /// </summary>
        /// <param name="ex">The exception being thrown</param>
        /// <returns>The detailed error string</returns>
        public static string DecodeException(Exception ex)
        {
            // Used as the line break and indent base for every section of the assembled message.
            string crlf = Environment.NewLine;
            string errorMessage = "";

            // A null exception yields an empty string and never throws.
            if (ex != null)
            {
                //Get the stack trace
                string stackTrace = ex.StackTrace;

                //Assume blank field
                List<string> sqlMessages = new List<string>();
                // Only the first non-blank fusion log in the chain is kept; later ones are
                // skipped.
                string fusionLogMessages = "";

                //Gather a list of the messages
                List<string> messages = new List<string>();

                //Now go through all the inner exceptions and aggregate them, if we run into a SQL exception
                //otherwise just show the message and type
                for (Exception currentEx = ex; currentEx != null; currentEx = currentEx.InnerException)
                {
                    //Handle fusion logs, for assembly load errors
                    if (string.IsNullOrWhiteSpace(fusionLogMessages))
                    {
                        // Dynamic binding throws when the exception type has no FusionLog
                        // property; the catch treats that as no log.
                        try
                        {
                            dynamic fex = currentEx;
                            // Property lookup is late bound, so any exception type that exposes
                            // FusionLog is picked up, not only assembly load errors.
                            fusionLogMessages = fex.FusionLog;
                        }
                        catch
                        {
                            //Ignore
                        }
                    }

                    // Referencing this type ties the assembly to System.Data even though the
                    // client itself does no SQL work.
                    if (currentEx is System.Data.SqlClient.SqlException)
                    {
                        //Only do this once since there can be lots of inner exceptions
                        if (sqlMessages.Count < 1)
                        {
                            // Only the first SQL exception in the chain has its errors listed;
                            // nested SQL exceptions add only their plain message line.
                            System.Data.SqlClient.SqlException sex = (System.Data.SqlClient.SqlException)currentEx;
                            // Numbered from 1, so errors are listed as "1: ...", "2: ...".
                            int counter = 1;
                            foreach (System.Data.SqlClient.SqlError sqlError in sex.Errors)
                            {
                                // Each SQL error gets its own numbered entry, which is more detail
                                // than the one-line message below.
                                sqlMessages.Add(counter + ": " + sqlError.Message);
                                counter++;
                            }
                        }
                    }

                    //Show the details
                    messages.Add(currentEx.Message + " [" + currentEx.GetType().ToString() + "]");
                }
                
                //Now build the message to return
                errorMessage = "Messages:" + crlf;
                // Entries are joined with a newline and three-space indent, e.g. "   A [X]\n   B
                // [Y]"; Trim drops the first indent and the leading "   " is added back.
                errorMessage += "   " + string.Join(crlf + "   ", messages).Trim();
                // A blank line separates each section.
                errorMessage += crlf + crlf;
                // The SQL section appears only when a SQL exception was found.
                if (sqlMessages.Count > 0)
                {
                    errorMessage += "SQL Messages:" + crlf;
                    // Formatted the same way as the message list.
                    errorMessage += "   " + string.Join(crlf + "   ", sqlMessages).Trim();
                    errorMessage += crlf + crlf;
                }
                // The fusion log is added as it stands, without indentation.
                if (!string.IsNullOrWhiteSpace(fusionLogMessages))
                {
                    errorMessage += "Fusion Log:" + crlf;
                    errorMessage += fusionLogMessages;
                    errorMessage += crlf + crlf;
                }
                // Only the outermost exception's stack trace is shown; inner traces are left out.
                errorMessage += "Stack Trace:" + crlf;
                errorMessage += stackTrace;
                // Drops the trailing line break when the stack trace is null or empty.
                errorMessage = errorMessage.Trim();
            }

            //Return the message
            return errorMessage;
        }

		/// <summary>
        /// Tries to write an entry to the event log, failing that silently cancels
        /// </summary>
		/// <param name="evtLog">The event log to use</param>
		/// <param name="msg">The message</param>
		/// <param name="type">The type</param>
		public static void TryWriteToEventLog(EventLog evtLog, string msg, EventLogEntryType type)
		{
			// Any failure is swallowed, so logging can never break the caller.
			try
			{
				// A null log is skipped silently, so callers may pass one when logging is off.
				if (evtLog != null)
				{
					// Can throw, for example when the event source is not registered or access is
					// denied; the catch absorbs it.
					evtLog.WriteEntry(msg, type);
				}
			}
			catch
			{
				//Do nothing
			}
		}
	}
}
