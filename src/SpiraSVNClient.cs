using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;

using Branonor.SpiraTest.PlugIns;

using SharpSvn;
using SharpSvn.Security;
using SharpSvn.UI;
using static Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider.SpiraSVN;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider
{
    /// <summary>
    /// This class inherits from the SvnClient object and provides extra standard functionality
    /// such as converting URI strings to SvnTargets or defaulting network credentials
    /// </summary>
    public class SpiraSVNClient : SvnClient
    {
        /// <summary>
        /// When false, writeLog does nothing and HandleError skips its trace write; set before the
        /// first writeLog call so the constructor's own entries follow it.
        /// </summary>
        bool _EnableTrace;
        /// <summary>
        /// Ends with a backslash, so the "\\trace.log" appended by the logging code yields a
        /// doubled separator in the path.
        /// </summary>
        string _tempDir = "";
        /// <summary>
        /// Set only after the UI binding, so an error logged before that point shows an empty
        /// source tag in the trace.
        /// </summary>
        private string _Source = "";

        //---------------------------------------------------
        //								CONSTRUCTOR
        //---------------------------------------------------
        /// <summary>
        /// Is passed in the SVN username and password and interoperability information and
        /// sets up the SVN client to use it
        /// </summary>
        /// <param name="netCreds">The network credentials</param>
        /// <param name="enableTrace">Should we enable tracing</param>
        public SpiraSVNClient(NetworkCredential netCreds, bool enableTrace, string source)
        {
            _EnableTrace = enableTrace;
            // Built from the common application data folder, so every user of the machine shares
            // this configuration and trace location.
            _tempDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Branonor\\SpiraTeam\\Subversion\\";

            // Runs after _EnableTrace and _tempDir are assigned, since writeLog depends on both.
            writeLog("SpiraSVNClient:Constructor: Entering");

            //Set the authentication credentials
            Authentication.Clear();

            // Applied whether or not a user name and password are given, as the fallback when the
            // handlers below are not registered.
            Authentication.DefaultCredentials = netCreds;

            //Add the event handlers required for SSL authentication, passing in the
            //username and password from the SVN client
            if (!string.IsNullOrEmpty(netCreds.UserName) && !string.IsNullOrEmpty(netCreds.Password))
            {
                // Runs only when both user name and password are non-empty; a credential with
                // either blank is left to the default credentials alone.
                Authentication.ForceCredentials(netCreds.UserName, netCreds.Password);

                // Answers every user name and password prompt with the same supplied pair, and
                // Save asks SharpSvn to keep it for later requests.
                Authentication.UserNamePasswordHandlers +=
                    delegate(object sender, SvnUserNamePasswordEventArgs e)
                    {
                        e.UserName = netCreds.UserName;
                        e.Password = netCreds.Password;
                        e.Save = true;
                    };
                // Covers servers that prompt only for a user name, answering with the supplied
                // one.
                Authentication.UserNameHandlers +=
                    delegate(object sender, SvnUserNameEventArgs e)
                    {
                        e.UserName = netCreds.UserName;
                        e.Save = true;
                    };
            }

            //Clear the Subversion configuration settings since using default
            Configuration.EnableSharpPlink = false;
            // Turns off SharpSvn's loading of Subversion mime type settings.
            Configuration.LoadSvnMimeTypes = false;
            // Turns off SharpSvn's use of Subversion's own diff.
            Configuration.UseSubversionDiff = false;

            // Bind the SharpSvn UI client with our custom SpiraSecurityHandler class
            SvnUIBindArgs uiBindArgs = new SvnUIBindArgs();
            // Certificate and other prompts are routed to this handler instead of a default
            // Windows Forms dialog.
            SpiraSecurityHandler securityHandler = new SpiraSecurityHandler();
            uiBindArgs.UIService = securityHandler;
            // Binds after the authentication handlers are registered, so prompts they answer do
            // not reach the UI handler.
            SvnUI.Bind(this, uiBindArgs);

            // Tags each trace entry written by HandleError with the caller that created this
            // client.
            _Source = source;

            //Attempt to load the config at the base dir
            LoadConfiguration(_tempDir, false);

            // Reached only if LoadConfiguration did not throw; a failure there propagates without
            // going through HandleError.
            writeLog("SpiraSVNClient:Constructor: Exiting");
        }

        /// <summary>
        /// Disposal method overridden to log it
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            //Call the base method
            base.Dispose(disposing);
            // Logs after the base disposal, so this entry is written even though the SVN client is
            // already released.
            writeLog("SpiraSVNClient:Disposed");
        }


        /// <summary>
        /// Converts a URL into an SvnTarget, defaulting to the head revision
        /// </summary>
        /// <param name="url">the URL to convert</param>
        /// <returns>The SvnTarget</returns>
        public static SvnTarget getTarget(string inUrl)
        {
            //Initialize the return object
            SvnTarget retTarget = null;

            //Encapsulate in try-catch to keep errors from propagation
            try
            {
                // Any failure, such as a null or relative address that Uri rejects, yields null,
                // so callers must check the result.
                retTarget = new SvnUriTarget(new Uri(inUrl), SvnRevision.Head);
            }
            catch
            {
                //Set to null if cannot be converted
                retTarget = null;
            }

            //Return the target
            return retTarget;
        }

        /// <summary>
        /// Converts a URI string into an SvnTarget
        /// </summary>
        /// <param name="url">the URI string to convert</param>
        /// <param name="revision">the revision number of the target</param>
        /// <returns>The SvnTarget</returns>
        public static SvnTarget getTarget(string inUrl, string inRevision)
        {
            //Initialize the return object
            SvnTarget retTarget = null;

            //Encapsulate in try-catch to keep errors from propagation
            try
            {
                // Stays 0 when the revision string is not a number, so bad input becomes revision
                // 0 and not the head revision.
                long revNum = 0;
                long.TryParse(inRevision, out revNum);
                // Uri parsing can still throw here; that case returns null like the
                // single-argument overload.
                retTarget = new SvnUriTarget(new Uri(inUrl), revNum);
            }
            catch
            {
                //Set to null if cannot be converted
                retTarget = null;
            }

            //Return the target
            return retTarget;
        }

        /// <summary>
        /// Converts a URI into an SvnTarget, defaulting to the head revision
        /// </summary>
        /// <param name="url">the URI to convert</param>
        /// <returns>The SvnTarget</returns>
        public static SvnTarget getTarget(Uri inURI)
        {
            //Initialize the return object
            SvnTarget retTarget = null;

            //Encapsulate in try-catch to keep errors from propagation
            try
            {
                // No revision is given, so the revision is left to SvnUriTarget's default.
                retTarget = new SvnUriTarget(inURI);
            }
            catch
            {
                //Set to null if cannot be converted
                retTarget = null;
            }

            //Return the target
            return retTarget;
        }

        /// <summary>
        /// Converts a URI into an SvnTarget
        /// </summary>
        /// <param name="url">the URI to convert</param>
        /// <param name="revision">the revision number of the target</param>
        /// <returns>The SvnTarget</returns>
        public static SvnTarget getTarget(Uri inURI, string inRevision)
        {
            //Initialize the return object
            SvnTarget retTarget = null;

            //Encapsulate in try-catch to keep errors from propagation
            try
            {
                // As in the string overload, an unparsable revision silently becomes 0.
                long revNum = 0;
                long.TryParse(inRevision, out revNum);
                retTarget = new SvnUriTarget(inURI, revNum);
            }
            catch
            {
                //Set to null if cannot be converted
                retTarget = null;
            }

            //Return the target
            return retTarget;
        }

        /// <summary>
        /// Converts a String revision number into the correct SharpSvn type
        /// </summary>
        /// <param name="revisionNum">The revision number to convert</param>
        /// <returns>The SharpSVN revision object</returns>
        public static SvnRevision getRevision(string inRevisionNum)
        {
            //Initialize the return object
            // Stays null for non-numeric input, unlike getTarget, which falls back to revision 0.
            SvnRevision revision = null;

            //Encapsulate in try-catch to keep errors from propagation
            try
            {
                //First see if we have a number
                long revisionNum = 0;
                // -1 is taken as the head revision; any other number, including other negatives,
                // becomes an explicit revision.
                if (long.TryParse(inRevisionNum, out revisionNum))
                {
                    //Convert to SVN Revision message
                    if (revisionNum == -1)
                    {
                        //This indicates the head revision
                        revision = new SvnRevision(SvnRevisionType.Head);
                    }
                    else
                    {
                        //Otherwise convert to an explicit number
                        revision = new SvnRevision(revisionNum);
                    }
                }
            }
            catch
            {
                //Ignore
            }

            //Return the target
            return revision;
        }

        #region Wrapper Methods Around Svn Client
        /// <summary>
        /// Handles the errors, wrapping them in an Exception object for re-throw
        /// </summary>
        /// <param name="ex">The exception thrown</param>
        /// <returns>Nothing, re-throws</returns>
        private void HandleError(Exception ex)
        {
            //First gather detailed exception info
            string errorMessage = Utilities.DecodeException(ex);

            //If we are doing logging, write to file
            if (_EnableTrace)
            {
                // Only on this path does a trace entry carry a timestamp and source tag; writeLog
                // entries have neither.
                string logMessage = DateTime.Now.ToString("MM/dd/yyyy-HH:mm:ss.ffffff");
                // The message goes on the line after the timestamp and source, so each error takes
                // at least two lines.
                logMessage += " [" + _Source + "]: " + Environment.NewLine;
                // Logs only the top-level message; the detailed text from DecodeException goes
                // into the thrown exception instead.
                logMessage += ex.Message;
                // Appended through writeLog, so the file keeps growing across runs; a failed write
                // is ignored there, so the typed error below is still thrown.
                writeLog(logMessage);
            }

            //Now see if we have some specific error messages
            if (ex is SvnAuthorizationException)
            {
                // Authorization failures map to the plug-in's authentication error so callers can
                // tell a credential problem apart.
                throw new VersionControlAuthenticationException(errorMessage);
            }
            // Repository IO failures are reported as a missing artifact.
            if (ex is SvnRepositoryIOException)
            {
                // Earlier type checks win, so an exception matching both types is reported as an
                // authentication error.
                throw new VersionControlArtifactNotFoundException(errorMessage);
            }

            //Otherwise just throw generic error
            throw new VersionControlGeneralException(errorMessage);
        }

        /// <summary>
        /// Writes to the event log for debugging purposes
        /// </summary>
        /// <param name="message">The message to write</param>
        private void writeLog(string message)
        {
            //Only write if we have tracing enabled
            if (_EnableTrace)
            {
                // Append mode, and the writer is closed right away so the file is not held open
                // between entries. A failed write is ignored, so logging never stops the call.
                try
                {
                    StreamWriter sw = new StreamWriter(_tempDir + "\\trace.log", true);
                    sw.WriteLine(message);
                    sw.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Wrapper around the SvnClient GetList method
        /// </summary>
        /// <param name="target">The target to get</param>
        /// <param name="args">The args object</param>
        /// <param name="list">The returned list</param>
        /// <returns>True or false based on success</returns>
        public bool GetList(SvnTarget target, SvnListArgs args, ref Collection<SvnListEventArgs> list)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // A local is used because a ref parameter can't be handed on as the out argument
                // directly.
                Collection<SvnListEventArgs> temp;
                base.GetList(target, args, out temp);
                // Assigned only after the call succeeds, so a failure leaves the caller's
                // collection unchanged.
                list = temp;
                success = true;
            }
            catch (Exception ex)
            {
                // HandleError always throws, so the false return below is never reached by a
                // failure.
                HandleError(ex);
            }

            //Return success
            return success;
        }

        /// <summary>
        /// Wrapper around the GetInfo method
        /// </summary>
        /// <param name="target">The target uri to use</param>
        /// <param name="args">the get info args</param>
        /// <param name="info">the return info object</param>
        /// <returns>Whether successful or not</returns>
        public bool GetInfo(SvnTarget target, SvnInfoArgs args, ref Collection<SvnInfoEventArgs> info)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // As in GetList, the ref collection is replaced only after a successful call.
                Collection<SvnInfoEventArgs> temp;
                base.GetInfo(target, args, out temp);
                info = temp;
                success = true;
            }
            catch (Exception ex)
            {
                // Always throws a typed plug-in exception, so the method never returns false.
                HandleError(ex);
            }

            //Return success
            return success;
        }

        /// <summary>
        /// Wrapper around the GetDiffSummary method
        /// </summary>
        /// <param name="targetFrom">The from target uri</param>
        /// <param name="targetTo">The to target uri</param>
        /// <param name="args">the get diff args</param>
        /// <param name="diffs">the return diffs object</param>
        /// <returns>Whether successful or not</returns>
        public bool GetDiffSummary(SvnTarget targetFrom, SvnTarget targetTo, SvnDiffSummaryArgs args, ref Collection<SvnDiffSummaryEventArgs> list)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // As in GetList, the caller's collection changes only on success.
                Collection<SvnDiffSummaryEventArgs> temp;
                base.GetDiffSummary(targetFrom, targetTo, args, out temp);
                list = temp;
                success = true;
            }
            catch (Exception ex)
            {
                // Always throws; the diff failure reaches the caller as a plug-in exception.
                HandleError(ex);
            }

            //Return success
            return success;
        }

        /// <summary>
        /// Wrapper around the GetLog method
        /// </summary>
        /// <param name="targetURI">The target uri to use</param>
        /// <param name="args">The log args object</param>
        /// <param name="list">The returned list</param>
        /// <returns>True or false based on success</returns>
        public bool GetLog(Uri targetURI, SvnLogArgs args, ref Collection<SvnLogEventArgs> list)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // Takes a Uri instead of an SvnTarget and hands it straight to the base GetLog.
                Collection<SvnLogEventArgs> temp;
                base.GetLog(targetURI, args, out temp);
                list = temp;
                success = true;
            }
            catch (Exception ex)
            {
                // Always throws, mapped by exception type as in the other wrappers.
                HandleError(ex);
            }

            //Return success
            return success;
        }

        /// <summary>
        /// Wrapper around the GetFileVersions method
        /// </summary>
        /// <param name="target">The target to get the file versions of</param>
        /// <param name="args">The get file versions args</param>
        /// <param name="list">The list object</param>
        /// <returns>Success or failure</returns>
        public bool GetFileVersions(SvnTarget target, SvnFileVersionsArgs args, ref Collection<SvnFileVersionEventArgs> list)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // The ref list is set only after the versions are fetched.
                Collection<SvnFileVersionEventArgs> temp;
                base.GetFileVersions(target, args, out temp);
                list = temp;
                success = true;
            }
            catch (Exception ex)
            {
                // Always throws; success is therefore true whenever the method returns.
                HandleError(ex);
            }

            //Return success
            return success;
        }


        /// <summary>
        /// Wrapper around the Export method
        /// </summary>
        /// <param name="target">The target to export </param>
        /// <param name="args">The export args</param>
        /// <returns>Success or failure</returns>
        public bool Export(SvnTarget from, string path, SvnExportArgs args)
        {
            //Assume false
            bool success = false;

            //Call the SVN client
            try
            {
                // A failure partway through may leave already exported files at the path; only the
                // error is reported.
                base.Export(from, path, args);
                success = true;
            }
            catch (Exception ex)
            {
                // Always throws, so a returned value is always true.
                HandleError(ex);
            }

            //Return success
            return success;
        }


        #endregion

    }
}
