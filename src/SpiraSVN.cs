using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using SharpSvn;
using Branonor.SpiraTest.PlugIns;


namespace Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider
{
    /// <summary>
    /// Implements an external version control system plugin for the Subversion version control system
    /// </summary>
    /// <remarks>
    /// Must derive from the IVersionControlPlugIn interface which ensures that we provide all the
    /// needed methods/properties to support future versions of Spira
    /// </remarks>
    public class SpiraSVN : IVersionControlPlugIn2, IVersionControlPlugIn3
    {
        /// <summary>
        /// Stores the queued list of outstanding files for deletion
        /// </summary>
        private List<string> _deleteList = new List<string>();
        private EventLog _eventLog = null;

        private const string CLASSNAME = "SubversionProvider";
        internal const string REVISION_PREFIX = "rev";





        // Private inner function to apply filters and sort values.
        private List<VersionControlFile> applyFiltersAndSortFiles(Token inTok, Object inList, bool namesHaveFullPath = false, string revKey = "", string branchKey = null)
        {
            List<VersionControlFile> outList = null;

            writeTrace("applyFiltersAndSortFiles", "Enter", inTok);

            outList = new List<VersionControlFile>();
            if (inList is Collection<SvnLogEventArgs>)
            {
                List<VersionControlFile> tempList = new List<VersionControlFile>();

                foreach (SvnLoggingEventArgs logItem in ((Collection<SvnLogEventArgs>)inList))
                {
                    if (logItem.ChangedPaths != null)
                    {
                        foreach (SvnChangeItem diffItem in logItem.ChangedPaths)
                        {

                            try
                            {

                                // This is a key combination of the path+file + repository.  SVN may actually contain this file multiple times.
                                string fileKey = trimURIPaths(inTok.connection, diffItem.Path, inTok);
                                // Trim path to only that of the child, not the path of the repo
                                string localPath;
                                if (!string.IsNullOrEmpty(branchKey))
                                {
                                    // Removing "/branchKey" keeps file keys relative to the
                                    // branch, so the same file in different branches gets the same
                                    // key here.
                                    localPath = diffItem.Path.Replace("/" + branchKey, "");
                                }
                                else
                                {
                                    localPath = diffItem.Path;
                                }
                                string fileName = Path.GetFileName(diffItem.RepositoryPath.ToString());

                                Utilities.TryWriteToEventLog(_eventLog, "ChangeItem: " + diffItem.Path + ", " + localPath + "," + fileKey + ", " + diffItem.Action.ToString(), EventLogEntryType.SuccessAudit);

                                VersionControlFile transitionalInfoHolder = new VersionControlFile();

                                // First try at HEAD; a file deleted or moved since then fails
                                // there, so the given revision is tried next.
                                try
                                {
                                    transitionalInfoHolder = getFileInformation(inTok, fileKey);
                                }
                                catch (Exception)
                                {
                                    // With no revKey the holder stays as the empty object made
                                    // above, and the file is still added with blank author,
                                    // revision and size.
                                    if (!string.IsNullOrEmpty(revKey))
                                    {
                                        try
                                        {
                                            transitionalInfoHolder = getFileInformation(inTok, fileKey, revKey);
                                        }
                                        catch (Exception ex2)
                                        {
                                            writeTrace("applyFiltersAndSortFiles", "Error getting file info for revKey='" + revKey + "' - " + ex2.Message, inTok);
                                        }
                                    }                               
                                }

                                // getFileInformation returns null when no target or info is found;
                                // such files are dropped rather than added with empty values.
                                if (transitionalInfoHolder != null)
                                {
                                    VersionControlFile fileToAdd = new VersionControlFile();
                                    fileToAdd.Author = Utilities.GetSafeAuthorName(transitionalInfoHolder.Author);
                                    fileToAdd.FileKey = localPath;
                                    fileToAdd.LastUpdated = transitionalInfoHolder.LastUpdated;
                                    fileToAdd.Name = fileName;
                                    fileToAdd.Revision = transitionalInfoHolder.Revision;
                                    fileToAdd.RevisionKey = fileToAdd.Revision;
                                    fileToAdd.Size = transitionalInfoHolder.Size;
                                    fileToAdd.Action = getSpiraAction(diffItem.Action);
                                    // A revision's log can name the same path more than once; only
                                    // the first entry per FileKey is kept.
                                    if (!tempList.Any(f => f.FileKey == fileToAdd.FileKey))
                                    {
                                        tempList.Add(fileToAdd);
                                    }
                                }
                            }
                            catch (ArgumentException argEx)
                            {

                                Utilities.TryWriteToEventLog(_eventLog, "Skipping bad filename - '" + argEx.Message + "' - '" + diffItem.RepositoryPath?.ToString() + "'", EventLogEntryType.Warning);
                            }


                        }
                    }
                }

                // Cache the completed list in case there is a problem in the future.
                outList = tempList;

                // Do some special logging.
                string message = "Returned files:";
                if (tempList.Count == 0)
                {
                    message += "\r\n" + "0: No files.";
                }
                else
                {
                    for (int cnt = 0; cnt <= (tempList.Count - 1); cnt++)
                    {
                        message += "\r\n" + cnt.ToString() + ": " + tempList[cnt].FileKey + "," + tempList[cnt].RevisionKey + "," + tempList[cnt].Author + "," + tempList[cnt].Action.ToString();
                    }
                }
                writeTrace("applyFiltersAndSortFiles", message, inTok);
            }
            else if (inList is Collection<SvnListEventArgs> || inList is Collection<SvnDiffSummaryEventArgs>)
            {
                List<VersionControlFile> tempList = new List<VersionControlFile>();

                // Both list and diff-summary collections derive from SvnCancelEventArgs, so one
                // loop handles either and the type is checked per item.
                foreach (SvnCancelEventArgs fileItem in ((ICollection)inList))
                {
                    // Get path
                    string fileName = "";
                    string fileKey = "";
                    SvnNodeKind nodeKind = SvnNodeKind.Unknown;
                    if (fileItem is SvnListEventArgs)
                    {
                        SvnListEventArgs fileItemConvert = (SvnListEventArgs)fileItem;
                        fileName = getFileName(fileItemConvert.Uri.ToString(), false);
                        fileKey = fileItemConvert.Uri.AbsoluteUri;
                        nodeKind = fileItemConvert.Entry.NodeKind;
                    }
                    else if (fileItem is SvnLogEventArgs)
                    {
                        //  Should only be one changed item.
                        foreach (SvnChangeItem changeItem in ((SvnLogEventArgs)fileItem).ChangedPaths)
                        {
                            Uri connectionUri = new Uri(inTok.connection);
                            // Rebuilt from scheme and host only, so the change path, which starts
                            // at the repository root, is not appended to the connection's own
                            // path.
                            string absoluteRequest = connectionUri.Scheme + Uri.SchemeDelimiter + connectionUri.Host + "/" + changeItem.Path;
                            fileName = getFileName(absoluteRequest, namesHaveFullPath);
                            fileKey = new Uri(inTok.connection + "/" + changeItem.Path).AbsoluteUri;
                            nodeKind = changeItem.NodeKind;
                        }
                    }
                    else if (fileItem is SvnDiffSummaryEventArgs)
                    {
                        SvnDiffSummaryEventArgs fileItemConvert = (SvnDiffSummaryEventArgs)fileItem;
                        Uri connectionUri = new Uri(inTok.connection);
                        string absoluteRequest = connectionUri.Scheme + Uri.SchemeDelimiter + connectionUri.Host + "/" + fileItemConvert.Path;
                        fileName = getFileName(absoluteRequest, namesHaveFullPath);
                        fileKey = new Uri(inTok.connection + "/" + fileItemConvert.Path).AbsoluteUri;
                        nodeKind = fileItemConvert.NodeKind;
                    }
                    // Filter for non-folders
                    if (nodeKind == SvnNodeKind.File)
                    {
                        VersionControlFile transitionalInfoHolder = new VersionControlFile();
                        try
                        {
                            transitionalInfoHolder = getFileInformation(inTok, fileKey);
                        }
                        catch (Exception)
                        {
                            // When HEAD lookup fails the previous revision is tried, then revKey
                            // itself. A blank or non-numeric revKey makes Convert.ToInt64 throw,
                            // which drops through to the last attempt; if that also throws, the
                            // whole call fails.
                            try
                            {
                                transitionalInfoHolder = getFileInformation(inTok, fileKey, (Convert.ToInt64(revKey) - 1).ToString());
                            }

                            catch (Exception)
                            {
                                transitionalInfoHolder = getFileInformation(inTok, fileKey, revKey);
                            }

                        }
                        VersionControlFile fileToAdd = new VersionControlFile();
                        fileToAdd.Author = Utilities.GetSafeAuthorName(transitionalInfoHolder.Author);
                        fileToAdd.FileKey = fileKey;
                        fileToAdd.LastUpdated = transitionalInfoHolder.LastUpdated;
                        fileToAdd.Name = fileName;
                        fileToAdd.Revision = transitionalInfoHolder.Revision;
                        fileToAdd.RevisionKey = fileToAdd.Revision;
                        fileToAdd.Size = transitionalInfoHolder.Size;
                        // Only a diff summary carries a change kind; listed entries have no action
                        // of their own.
                        if (fileItem is SvnDiffSummaryEventArgs)
                        {
                            SvnDiffSummaryEventArgs fileItemConvert = (SvnDiffSummaryEventArgs)fileItem;
                            fileToAdd.Action = getSpiraAction(fileItemConvert.DiffKind);
                        }
                        else
                        {
                            fileToAdd.Action = VersionControlFile.VersionControlActionEnum.Unknown;
                        }
                        tempList.Add(fileToAdd);
                    }
                }

                // Cache the completed list in case there is a problem in the future.
                outList = tempList;
                string message = "Returned files:";
                if (tempList.Count == 0)
                {
                    message += "\r\n" + "0: No files.";
                }
                else
                {
                    for (int cnt = 0; cnt <= (tempList.Count - 1); cnt++)
                    {
                        message += "\r\n" + cnt.ToString() + ": " + tempList[cnt].FileKey + "," + tempList[cnt].RevisionKey + "," + tempList[cnt].Author + "," + tempList[cnt].Action.ToString();
                    }
                }
                writeTrace("applyFiltersAndSortFiles", message, inTok);
            }

            writeTrace("applyFiltersAndSortFiles", "Exit", inTok);
            return outList;
        }

        // Maps a Subversion diff kind to the file action
        VersionControlFile.VersionControlActionEnum getSpiraAction(SvnDiffKind SVNAction)
        {
            VersionControlFile.VersionControlActionEnum outValue = VersionControlFile.VersionControlActionEnum.Unknown;
            switch (SVNAction)
            {
                case SvnDiffKind.Added:
                    outValue = VersionControlFile.VersionControlActionEnum.Create;
                    break;
                case SvnDiffKind.Modified:
                    outValue = VersionControlFile.VersionControlActionEnum.Edit;
                    break;
                case SvnDiffKind.Deleted:
                    outValue = VersionControlFile.VersionControlActionEnum.Delete;
                    break;
                case SvnDiffKind.Normal:
                    outValue = VersionControlFile.VersionControlActionEnum.Nothing;
                    break;
            }
            return outValue;
        }

        /// <summary>
        /// Maps a log change action to a file action; anything not listed stays Unknown.
        /// </summary>
        VersionControlFile.VersionControlActionEnum getSpiraAction(SvnChangeAction svnChangeAction)
        {
            VersionControlFile.VersionControlActionEnum outValue = VersionControlFile.VersionControlActionEnum.Unknown;
            switch (svnChangeAction)
            {
                case SvnChangeAction.Add:
                    outValue = VersionControlFile.VersionControlActionEnum.Create;
                    break;
                case SvnChangeAction.Replace:
                    // Delete and add of the same name
                    outValue = VersionControlFile.VersionControlActionEnum.Rename;
                    break;
                case SvnChangeAction.Modify:
                    outValue = VersionControlFile.VersionControlActionEnum.Edit;
                    break;
                case SvnChangeAction.None:
                    outValue = VersionControlFile.VersionControlActionEnum.Nothing;
                    break;
                case SvnChangeAction.Delete:
                    outValue = VersionControlFile.VersionControlActionEnum.Delete;
                    break;
            }
            return outValue;
        }

        // Private Inner function of CloseFile
        private bool deleteFile(string filePath)
        {
            bool outValue = true;
            try
            {
                File.Delete(filePath);
            }
            catch (Exception individualException)
            {
                string message = "Error deleting file '" + filePath + "':";
                message += "\r\n" + individualException.Message;
                Exception caught = individualException;
                while (caught.InnerException != null)
                {
                    caught = caught.InnerException;
                    message += "\r\n" + caught.Message;
                }
                // Writes with "FileDelete" as the source through the static EventLog, not through
                // the injected _eventLog.
                EventLog.WriteEntry("FileDelete", message, EventLogEntryType.Error, 1000);
                outValue = false;
            }

            return outValue;
        }

        /// <summary>
        /// Builds checkout arguments for the revision but always returns null.
        /// </summary>
        private Stream getFileStream(Token inTok, string fileKey, string revKey)
        {
            Stream outValue = null;

            writeTrace("getFileStream", "Enter (tok, \"" + fileKey + "\", \"" + revKey + "\")", inTok);
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                SvnCheckOutArgs checkOutArgs = new SvnCheckOutArgs();
                checkOutArgs.Revision = SpiraSVNClient.getRevision(revKey);
            }

            writeTrace("getFileStream", "Exit", inTok);
            return outValue;
        }

        // Get file information from a given fileKey and revKey
        private VersionControlFile getFileInformation(Token inTok, string fileKey, string revKey = "")
        {
            VersionControlFile fileInfo = null;

            writeTrace("getFileInformation", "Enter (tok, \"" + fileKey + "\", \"" + revKey + "\")", inTok);
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {

                // Get file information from a given fileKey and/or revKey
                SvnTarget target = null;

                // Get target
                writeTrace("getFileInformation", "Getting Target...", inTok);
                if (string.IsNullOrEmpty(revKey))
                {
                    target = SpiraSVNClient.getTarget(fileKey);
                }
                else
                {
                    target = SpiraSVNClient.getTarget(fileKey, revKey);
                }

                // Convert into file.
                if (target != null)
                {

                    writeTrace("getFileInformation", "Got Target: " + target.FileName, inTok);

                    writeTrace("getFileInformation", "Getting Info...", inTok);
                    SvnInfoEventArgs info = null;
                    // GetInfo throws when the path does not exist at that revision; callers catch
                    // this to try other revisions.
                    client.GetInfo(target, out info);
                    writeTrace("getFileInformation", "Got Info!", inTok);
                    if (info != null)
                    {
                        fileInfo = new VersionControlFile()
                        {
                            Author = Utilities.GetSafeAuthorName(info.LastChangeAuthor),
                            Revision = info.LastChangeRevision.ToString(),
                            LastUpdated = info.LastChangeTime,
                            FileKey = info.Uri.AbsoluteUri,
                            Name = info.Path,
                            RevisionKey = info.LastChangeRevision.ToString()
                        };
                        fileInfo.Revision = fileInfo.RevisionKey;
                        // RepositorySize is a long; files of 2 GB or more overflow the int cast.
                        fileInfo.Size = (int)info.RepositorySize;
                        fileInfo.Action = VersionControlFile.VersionControlActionEnum.Unknown;
                    }
                    else
                    {
                        writeTrace("getFileInformation", "Could not get arguments for file.", inTok);
                    }

                }
            }

            // Do some special logging.
            string message = "File info:";
            // This line dereferences fileInfo, so a null result throws NullReferenceException here
            // instead of being returned; callers see that as a failed lookup.
            message += "\r\n" + fileInfo.FileKey + "," + fileInfo.RevisionKey + "," + fileInfo.Author;
            writeTrace("getFileInformation", message, inTok);

            writeTrace("getFileInformation", "Exit", inTok);
            return fileInfo;
        }

        // Retrieves the Folder and File Hierarchy
        // Based on the given folderKey.
        private List<VersionControlDirectoryEntry> GetFolderFileHierarchy(Token inTok, string folderKey, string branchKey)
        {
            writeTrace("getFolders", "Enter (tok, \"" + folderKey + "\")", inTok);
            List<VersionControlDirectoryEntry> folders = new List<VersionControlDirectoryEntry>();

            // Since this is a recursive look up, it should
            // trigger the entire folder hierarchy.
            // Folder Key is a URL to the Folder that we want to look up.
            if (String.IsNullOrEmpty(folderKey))
            {
                folderKey = inTok.connection;
            }

            // Then we need to search recursively for folders and retrieve an array of tings
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {

                SvnListArgs listArgs = new SvnListArgs();
                listArgs.Depth = SvnDepth.Infinity;
                // Kind and Revision are needed by GetDirectoryEntry; without them the folder flag
                // and revision fields would be empty.
                listArgs.RetrieveEntries = SvnDirEntryItems.Size | SvnDirEntryItems.LastAuthor | SvnDirEntryItems.HasProperties | SvnDirEntryItems.TimeUpdated | SvnDirEntryItems.Kind | SvnDirEntryItems.Revision;
                Collection<SvnListEventArgs> list = new Collection<SvnListEventArgs>();

                try
                {
                    // With a recursive list the first result is the target itself with an empty
                    // Path.
                    client.GetList(SpiraSVNClient.getTarget(folderKey), listArgs, out list);
                    foreach (SvnListEventArgs svnTarget in list)
                    {
                        // Since we are using an empty path, the first is the repo path. Skip this one.
                        if (!String.IsNullOrEmpty(svnTarget.Path))
                        {
                            VersionControlDirectoryEntry item = GetDirectoryEntry(inTok, svnTarget, branchKey);
                            if (item != null)
                            {
                                folders.Add(item);
                            }

                        }
                    }

                }
                catch (Exception ex)
                {

                    string msg = "Error occured in 'GetFolderFileHierarchy()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                    Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                    throw;
                }

            }
            string message = "Found directory entries:";
            if (folders.Count == 0)
            {
                message += "\r\n" + "0: No folders.";
            }
            else
            {
                for (int cnt = 0; cnt <= (folders.Count - 1); cnt++)
                {
                    message += "\r\n" + cnt.ToString() + ": " + folders[cnt].PathKey + "," + folders[cnt].Name;
                }
            }
            writeTrace("getFolders", message, inTok);
            writeTrace("getFolders", "Exit", inTok);
            return folders;

        }


        /// <summary>
        /// Lists the files changed in one revision, limited to the branch path when the layout is
        /// standard and a branch is given. revKey must parse as a long or Convert.ToInt64 throws.
        /// </summary>
        private List<VersionControlFile> getFilesInRevision(Token inTok, string revKey, string branchKey = null)
        {
            writeTrace("getFilesInRevision()", "Enter", inTok);

            // Split off path part of connection.
            string pathPart;
            Uri checkForRoot = new Uri(inTok.connection);
            pathPart = checkForRoot.Segments.LastOrDefault();
            if (inTok.custom.StandardLayout && !string.IsNullOrEmpty(branchKey))
            {
                checkForRoot = new Uri(Utilities.CombinePath(inTok.connection, branchKey));
            }

            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                // A range with the same start and end returns only the log entry of that one
                // revision.
                SvnLogArgs logArgs = new SvnLogArgs() { Range = new SvnRevisionRange(Convert.ToInt64(revKey), Convert.ToInt64(revKey)) };
                logArgs.RetrieveMergedRevisions = false;
                logArgs.StrictNodeHistory = false;

                Collection<SvnLogEventArgs> logList = new Collection<SvnLogEventArgs>();
                client.GetLog(checkForRoot, logArgs, out logList);

                List<VersionControlFile> fileList = applyFiltersAndSortFiles(inTok, logList, true, revKey, branchKey);



                // Keep track of whether this is a trunk, branches, or tag file...
                if (!String.IsNullOrEmpty(pathPart) && pathPart != "svn")
                {
                    if (pathPart.EndsWith("/"))
                    {
                        pathPart = pathPart.Substring(0, pathPart.Length - 1);
                    }
                    foreach (VersionControlFile item in fileList)
                    {
                        // Split off path part of file, which should be 1 item after 'Root' and might repeat itself.
                        // This is a known bug in SVN.
                        if (item.FileKey.StartsWith("/" + pathPart))
                        {
                            item.FileKey = item.FileKey.Substring(pathPart.Length + 1);
                        }
                    }
                }

                // Debug
                if ((inTok.custom.LogToFile && _enableFileLog))
                {

                    string message = "Outgoing files:";
                    if (fileList.Count == 0)
                    {
                        message += "\r\n" + "0: No files.";
                    }
                    else
                    {
                        for (int cnt = 0; cnt <= (fileList.Count - 1); cnt++)
                        {
                            message += "\r\n" + cnt.ToString() + ": " + fileList[cnt].FileKey + "," + fileList[cnt].RevisionKey + "," + fileList[cnt].Author;
                        }
                    }
                    writeTrace("getFilesInRevision()", message, inTok);
                    writeTrace("getFilesInRevision()", "Exit", inTok);
                }
                // End debug

                return fileList;
            }
        }

        /// <summary>
        /// Maps one list entry to a directory entry. Revision 12 gives Name "rev0012" and
        /// RevisionKey "12"; a FileSize of 2 GB or more overflows the int cast.
        /// </summary>
        private VersionControlDirectoryEntry GetDirectoryEntry(Token inTok, SvnListEventArgs folderOrFile, string branchKey)
        {

            return new VersionControlDirectoryEntry()
            {
                Name = folderOrFile.Name,
                PathKey = "/" + folderOrFile.Path,
                IsFolder = folderOrFile.Entry.NodeKind == SvnNodeKind.Directory,
                Revision = REVISION_PREFIX + folderOrFile.Entry.Revision.ToString("0000"),
                RevisionKey = folderOrFile.Entry.Revision.ToString(),
                Author = Utilities.GetSafeAuthorName(folderOrFile.Entry.Author),
                Size = (int)folderOrFile.Entry.FileSize
            };
        }

        // Returns the folder for a given folderKey
        private VersionControlFolder getFolder(Token inTok, string inFolder)
        {
            writeTrace("getFolder", "Enter (tok, \"" + inFolder + "\")", inTok);

            // Declare special characters.
            char[] chars = { ' ', '/', '\\', '\t', '\r', '\n' };

            VersionControlFolder outFold = new VersionControlFolder();
            outFold.FolderKey = new Uri(inFolder).AbsoluteUri;
            outFold.Name = new Uri(inFolder).LocalPath.TrimEnd(chars);
            outFold.Name = outFold.Name.Substring(outFold.Name.LastIndexOf("/") + 1);

            // Do some special logging.
            string message = "Folder info:";
            message += "\r\n1: " + outFold.FolderKey + "," + outFold.Name;
            writeTrace("getFolder", message, inTok);

            writeTrace("getFolder", "Exit", inTok);
            return outFold;
        }

        // Returns the folders for a given folderKey
        private List<VersionControlFolder> getFolders(Token inTok, string folderKey)
        {
            writeTrace("getFolders", "Enter (tok, \"" + folderKey + "\")", inTok);
            List<VersionControlFolder> folders = new List<VersionControlFolder>();

            // Folder Key is a URL to the Folder that we want to look up.
            // Only the immediate children are listed.
            if (String.IsNullOrEmpty(folderKey))
            {
                folderKey = inTok.connection;
            }

            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {

                SvnListArgs listArgs = new SvnListArgs();
                listArgs.Depth = SvnDepth.Children;
                Collection<SvnListEventArgs> list = new Collection<SvnListEventArgs>();

                try
                {
                    client.GetList(SpiraSVNClient.getTarget(folderKey), listArgs, out list);
                    foreach (SvnListEventArgs svnTarget in list)
                    {
                        // Since we are using an empty path, the first is the repo path. Skip this one.
                        if (svnTarget.Entry.NodeKind == SvnNodeKind.Directory && !String.IsNullOrEmpty(svnTarget.Path))
                        {
                            VersionControlFolder folder = getFolder(inTok, svnTarget.EntryUri.AbsoluteUri);
                            if (folder != null)
                            {
                                folders.Add(folder);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {

                    string msg = "Error occured in 'getFolders()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                    Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                }

            }
            string message = "Found folders:";
            if (folders.Count == 0)
            {
                message += "\r\n" + "0: No folders.";
            }
            else
            {
                for (int cnt = 0; cnt <= (folders.Count - 1); cnt++)
                {
                    message += "\r\n" + cnt.ToString() + ": " + folders[cnt].FolderKey + "," + folders[cnt].Name;
                }
            }
            writeTrace("getFolders", message, inTok);
            writeTrace("getFolders", "Exit", inTok);
            return folders;

        }

        /// <summary>
        /// Returns the log entry of one revision, or null when the log has none.
        /// </summary>
        private VersionControlRevision getRevision(Token inTok, long revision)
        {
            writeTrace("getRevision", "Enter (tok, long)", inTok);

            VersionControlRevision outRevision = null;
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                SvnLogArgs logArgs = new SvnLogArgs();
                logArgs.RetrieveMergedRevisions = false;
                logArgs.StrictNodeHistory = false;
                logArgs.Start = new SvnRevision(revision);
                logArgs.End = new SvnRevision(revision);
                Collection<SvnLogEventArgs> logList = new Collection<SvnLogEventArgs>();
                client.GetLog(new Uri(inTok.connection), logArgs, out logList);

                if (logList.Count > 0)
                {
                    SvnLogEventArgs cv = logList[0];
                    outRevision = new VersionControlRevision();
                    outRevision.Author = cv.Author;
                    outRevision.ContentChanged = true;
                    outRevision.Message = cv.LogMessage;
                    outRevision.RevisionKey = cv.Revision.ToString();
                    outRevision.Name = REVISION_PREFIX + cv.Revision.ToString("0000");
                    outRevision.PropertiesChanged = false;
                    outRevision.UpdateDate = cv.Time;
                }
            }

            return outRevision;
        }

        /// <summary>
        /// Retrieves a list of revisions that exist for a particular repository
        /// </summary>
        /// <param name="inTok">The security token</param>
        /// <param name="newerThan">Return revisions newer than this date</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The revision</returns>
        private List<VersionControlRevision> GetRecentRevisions(Token inTok, DateTime newerThan, string branchKey = null)
        {
            writeTrace("getRevisions()", "Enter (tok, HashTable)", inTok);

            List<VersionControlRevision> outList;
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {

                // Date revisions resolve to the last revision at or before that time, so the
                // revision current at newerThan is included as well.
                SvnLogArgs logArgs = new SvnLogArgs(new SvnRevisionRange(new SvnRevision(newerThan), new SvnRevision(DateTime.UtcNow.AddDays(1))));
                logArgs.RetrieveMergedRevisions = false;
                logArgs.StrictNodeHistory = false;

                Uri checkForRoot = new Uri(inTok.connection);
                if (inTok.custom.StandardLayout && !string.IsNullOrEmpty(branchKey))
                {
                    checkForRoot = new Uri(Utilities.CombinePath(inTok.connection, branchKey));
                }

                Collection<SvnLogEventArgs> logList = new Collection<SvnLogEventArgs>();
                client.GetLog(checkForRoot, logArgs, out logList);

                outList = new List<VersionControlRevision>();
                foreach (SvnLogEventArgs cv in logList)
                {
                    VersionControlRevision rev = new VersionControlRevision();
                    rev.Author = cv.Author;
                    rev.ContentChanged = true;
                    rev.Message = cv.LogMessage;
                    rev.RevisionKey = cv.Revision.ToString();
                    rev.Name = REVISION_PREFIX + cv.Revision.ToString("0000");
                    rev.PropertiesChanged = false;
                    rev.UpdateDate = cv.Time;

                    outList.Add(rev);
                }
            }

            writeTrace("getRevisions()", "Found revisions: " + outList.Count.ToString(), inTok);
            writeTrace("getRevisions()", "Exit", inTok);
            return outList;
        }

        // Private Inner function of RetrieveRevisions
        private List<VersionControlRevision> getRevisions(Token inTok, string branchKey = null)
        {
            writeTrace("getRevisions()", "Enter (tok, HashTable)", inTok);
            List<VersionControlRevision> outList;
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                SvnLogArgs logArgs = new SvnLogArgs();
                logArgs.RetrieveMergedRevisions = false;
                logArgs.StrictNodeHistory = false;
                
                // Branch support.
                Uri checkForRoot = new Uri(inTok.connection);
                if (inTok.custom.StandardLayout && !string.IsNullOrEmpty(branchKey))
                {
                    checkForRoot = new Uri(Utilities.CombinePath(inTok.connection, branchKey));
                }
                Collection<SvnLogEventArgs> logList = new Collection<SvnLogEventArgs>();
                client.GetLog(checkForRoot, logArgs, out logList);

                


                outList = new List<VersionControlRevision>();
                foreach (SvnLogEventArgs cv in logList)
                {
                    VersionControlRevision rev = new VersionControlRevision();
                    rev.Author = Utilities.GetSafeAuthorName(cv.Author);
                    rev.ContentChanged = true;
                    rev.Message = cv.LogMessage;
                    rev.RevisionKey = cv.Revision.ToString();
                    rev.Name = REVISION_PREFIX + cv.Revision.ToString("0000");
                    rev.PropertiesChanged = false;
                    rev.UpdateDate = cv.Time;

                    outList.Add(rev);
                }
            }

            writeTrace("getRevisions()", "Found revisions: " + outList.Count.ToString(), inTok);
            writeTrace("getRevisions()", "Exit", inTok);
            return outList;
        }

        // Private inner function of RetrieveRevisions
        private List<VersionControlRevision> getAllRevisions(Token inTok, string branchKey = null)
        {
            writeTrace("getAllRevisions()", "Enter " , inTok);
            List<VersionControlRevision> outList = getRevisions(inTok, branchKey);
            writeTrace("getAllRevisions()", "Exit", inTok);
            return outList;
        }


        // Identifies the last index in the repository
        private long GetHeadRevision(Token inTok)
        {
            long headRevision;

            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                SvnInfoEventArgs args;
                client.GetInfo(new Uri(inTok.connection), out args);
                headRevision = args.LastChangeRevision;
            }

            return headRevision;
        }

        // Private inner function of OpenFile.
        private VersionControlFileStream SaveAndOpenFile(Token inTok, string fileKey, string revKey)
        {
            writeTrace("SaveAndOpenFile", "Enter (tok, \"" + fileKey + "\", \"" + revKey + "\")", inTok);


            VersionControlFileStream outFile = new VersionControlFileStream();
            using (SpiraSVNClient client = new SpiraSVNClient(inTok.credentials, inTok.custom.LogToFile, inTok.connection))
            {
                string folderKey = null;
                VersionControlFolder folder = getParentFolder(inTok, fileKey);
                if (folder != null)
                {
                    folderKey = folder.FolderKey;
                    writeTrace("SaveAndOpenFile", "FolderKey: " + folderKey + "", inTok);
                }
                else
                {
                    writeTrace("SaveAndOpenFile", "Parent folder was null!", inTok);
                    return null;
                }

                // Export to file.
                string tempPath = _tempDir + Path.GetRandomFileName();
                writeTrace("SaveAndOpenFile", "TempPath: " + tempPath + "", inTok);
                SvnUriTarget exportTarget = null;
                // An empty revKey exports HEAD; otherwise it must parse as a long.
                if (revKey != null && !String.IsNullOrEmpty(revKey))
                {
                    exportTarget = new SvnUriTarget(fileKey, new SvnRevision(Convert.ToInt64(revKey)));
                }
                else
                {
                    exportTarget = new SvnUriTarget(fileKey);
                }
                SvnExportArgs exportArgs = new SvnExportArgs();
                exportArgs.Overwrite = true;  // Because we always get the same exact filename, overwrite.
                exportArgs.IgnoreExternals = false;
                try
                {
                    client.Export(exportTarget, tempPath, exportArgs);
                    outFile.RevisionKey = revKey;
                    outFile.FileKey = folderKey;
                    outFile.LocalPath = tempPath;
                    // FileShare.None keeps the temp file locked until the stream is closed, so
                    // CloseFile must close the stream before deleting.
                    outFile.DataStream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.None, 128);
                    outFile.IsRedirect = false;
                }
                catch (Exception ex)
                {
                    string errMsg = "Error occurred:\r\n" + getErMsg(ex);
                    writeTrace("SaveAndOpenFile", errMsg, inTok);
                    Utilities.TryWriteToEventLog(_eventLog, errMsg, EventLogEntryType.Error);
                    // "throw ex" restarts the stack trace here; the original trace is kept only in
                    // the logged message.
                    throw ex;
                }
            }
            writeTrace("SaveAndOpenFile", "Exit", inTok);
            return outFile;
        }

        // Supplies a file name from a full path.
        private string getFileName(string inKey, bool FullPath = false)
        {
            string outValue = null;

            try
            {
                outValue = "";
                string temporaryPath = new Uri(inKey).LocalPath;
                if (FullPath)
                {
                    outValue = temporaryPath;
                }
                else
                {
                    outValue = temporaryPath.Substring(temporaryPath.LastIndexOf("/") + 1);
                }

            }
            catch (Exception ex)
            {
                string errMsg = "SaveAndOpenFile: Error occurred:\r\n" + getErMsg(ex);
                Utilities.TryWriteToEventLog(_eventLog, errMsg, EventLogEntryType.Error);
                throw ex;
            }
            return outValue;
        }


        /// <summary>
        /// Builds the parent folder of a file URL by string work only. When the parent is the
        /// connection root, FolderKey has no trailing slash and Name stays unset.
        /// </summary>
        private VersionControlFolder getParentFolder(Token inTok, string folderKey)
        {
            writeTrace("getParentFolder", "Enter (tok, \"" + folderKey + "\")", inTok);

            // Declare special characters.
            char[] chars = { ' ', '/', '\\', '\t', '\r', '\n' };

            // Return value.
            VersionControlFolder output = new VersionControlFolder();

            try
            {

                // File the last folder link.
                folderKey = folderKey.Trim(chars);
                // A key with no "/" makes LastIndexOf return -1, and Substring throws; that is
                // logged and rethrown.
                output.FolderKey = folderKey.Substring(0, folderKey.LastIndexOf("/")).Trim(chars);

                // If at end
                if (new Uri(output.FolderKey).AbsoluteUri != new Uri(inTok.connection).AbsoluteUri)
                {
                    output.FolderKey = output.FolderKey.Trim(chars) + "/";

                    // Gather name.
                    string localPath = new Uri(folderKey).LocalPath.TrimEnd(chars);
                    // The local path is cut by one segment here because folderKey is still the
                    // file path.
                    localPath = localPath.Substring(0, localPath.LastIndexOf("/")).Trim(chars);
                    if (localPath.Contains("/"))
                    {
                        output.Name = localPath.Substring(localPath.LastIndexOf("/")).Trim(chars);
                    }
                    else
                    {
                        output.Name = localPath;
                    }

                }
            }
            catch (Exception ex)
            {

                string errMsg = "Error occurred:\r\n" + getErMsg(ex);
                writeTrace("getParentFolder", errMsg, inTok);
                throw ex;

            }

            // Do some special logging.
            string message = "Found folder:\r\n";
            if (output == null)
            {
                message += "0: No parent found. (Nothing)";
            }
            else
            {
                message += "1: " + output.FolderKey + "," + output.Name;
            }
            writeTrace("getParentFolder", message, inTok);

            writeTrace("getParentFolder", "Exit", inTok);
            return output;
        }



        /// <summary>  
        /// writeTrace is a utility function that runs in the development environment,
        /// it is used to establish a flow of operations targeting different areas of the 
        /// code.  This is a temporary check that will remain in the code during development 
        /// so that future iterations can analyze the code that is being run.
        /// </summary>  
        private void writeTrace(string location, string message, Token tok)
        {
            try
            {
                if ((tok.custom.LogToFile && _enableFileLog))
                {
                    string traceRecord = DateTime.Now.ToString("MM/dd/yyyy\tHH.mm.ss.ffffff") + "\t";
                    traceRecord = traceRecord + tok.connection + "\t";
                    traceRecord = traceRecord + CLASSNAME + ":" + location + "\t";
                    message = message.Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", " ");
                    traceRecord = traceRecord + message + "\r\n";

                    StreamWriter traceFile = new StreamWriter(_tempDir + "\\trace.log", true);
                    traceFile.Write(traceRecord);
                    traceFile.Close();
                }
            }
            catch { }
        }

        // Returns the full text of an error message.
        private string getErMsg(Exception ex)
        {
            // Taken before the loop, because ex is reassigned to inner exceptions, so the trace
            // shown is the outer exception's.
            string stackTrace = ex.StackTrace;
            string message = ex.Message;
            while (ex.InnerException != null)
            {
                message = message + "\r\n" + ex.InnerException.Message;
                ex = ex.InnerException;
            }
            message = message + "\r\n\r\nStack Trace:\r\n" + stackTrace;
            return message;
        }

        // Combines the repository URL with a changed path, dropping the part they share
        private string trimURIPaths(string Path1, string Path2, Token inTok)
        {
            writeTrace("trimURIPaths()", "Enter", inTok);
            writeTrace("trimURIPaths()", "Path1: " + Path1, inTok);
            writeTrace("trimURIPaths()", "Path2: " + Path2, inTok);
            int trimAt = 0;
            for (int i = 0; i < Path1.Length; i++)
            {
                if (Path2.StartsWith(Path1.Substring(i, Path1.Length - i)))
                {
                    trimAt = i;
                    // Setting i to the length ends the loop at the first, longest match.
                    i = Path1.Length;
                }
            }
            string temporaryPath = "";
            if (trimAt == 0)
            {
                temporaryPath = Path1;
            }
            else
            {
                temporaryPath = Path1.Substring(0, trimAt);
            }

            string preURL = temporaryPath + ((!temporaryPath.EndsWith("/") && !Path2.StartsWith("/")) ? "/" : "") + Path2;
            writeTrace("trimURIPaths()", "PreURL:" + preURL, inTok);

            string outPath = new Uri(preURL).ToString();

            writeTrace("trimURIPaths()", "Combined: " + outPath, inTok);
            return outPath;
        }

        #region IVersionControlPlugIn Members

        // Temporary directory for file trailings.
        private string _tempDir = "";
        private bool _enableFileLog = true;

        /// <summary>
        /// Constructs a new instance of the plugin
        /// </summary>
        /// <remarks>No methods are called as any initialization is done in the Initialize() method</remarks>
        public SpiraSVN()
        {
            // The trailing backslash matters: file names are appended straight onto _tempDir
            // without a separator.
            _tempDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Branonor\SpiraTeam\Subversion\";
            _enableFileLog = true;

            if (!Directory.Exists(Path.GetDirectoryName(_tempDir)))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_tempDir));
                }
                catch
                {
                    // Without the folder, trace writes would fail every time, so file logging is
                    // switched off.
                    _enableFileLog = false;
                }
            }
        }

        /// <summary>
        /// Checks to see if a cache will need to be refreshed for the specified repository.
        /// </summary>
        /// <param name="token">A token representing a session</param>
        /// <param name="lastCacheDate">The last date the cache was refreshed (in local time)</param>
        /// <param name="lastRevisionkey">The key/index of the last revision we retrieved</param>
        /// <returns>True or False</returns>
        /// <remarks>
        /// Subversion does not work with dates, so we need to find the latest revision number,
        /// compare that with the one we've got cached and if different return True
        /// </remarks>
        public bool CheckIfCacheNeedsRefresh(object token, DateTime lastCacheDate, string lastRevisionkey)
        {
            Token tok = (Token)token;

            writeTrace("CheckIfCacheNeedsRefresh()", "Enter (tok, \"" + lastRevisionkey + "\", \"" + lastCacheDate.ToString() + "\")", tok);

            bool retVal = false;
            try
            {
                long lastRevision;
                // A key that does not parse, such as blank, leaves the result false, so no refresh
                // happens.
                if (Int64.TryParse(lastRevisionkey, out lastRevision))
                {
                    long headRevision = GetHeadRevision(tok);
                    if (lastRevision < headRevision)
                    {
                        retVal = true;
                        if (_eventLog != null)
                        {
                            try
                            {
                                Utilities.TryWriteToEventLog(_eventLog, string.Format("Refreshing Subversion cache: lastRevision={0}, headRevision={1}", lastRevision, headRevision), EventLogEntryType.Information);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'CheckIfCacheNeedsRefresh()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("CheckIfCacheNeedsRefresh()", msg, tok);
                throw;
            }

            writeTrace("CheckIfCacheNeedsRefresh()", "Exit", tok);
            return retVal;
        }

        /// <summary>
        /// Opens a file for a specific revision or the latest version if no revision supplied
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="fileKey">The key/index for the specific file to be returned</param>
        /// <param name="revisionKey">The key/index for the specific revision requested</param>
        /// <returns>The file stream</returns>
        /// <remarks>
        /// If no revision provided, then last revision is opened
        /// </remarks>
        public VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey, string branchKey)
        {
            Token tok = (Token)token;

            writeTrace("OpenFile()", "Enter (tok, \"" + fileKey + "\", \"" + revisionKey + "\")", tok);


            VersionControlFileStream outVal = null;
            // Open file from file key and revisionKey
            try
            {
                string fileKeyStr;
                // A full URL is used as is; otherwise the key is treated as relative to the branch
                // (standard layout) or to the connection.
                if (fileKey.StartsWith(tok.connection))
                {
                    fileKeyStr = fileKey;
                }
                else if (tok.custom.StandardLayout)
                {
                    fileKeyStr = Utilities.CombinePath(Utilities.CombinePath(tok.connection, branchKey), fileKey);
                }
                else
                {
                    fileKeyStr = Utilities.CombinePath(tok.connection, fileKey);
                }
                outVal = SaveAndOpenFile(tok, fileKeyStr, revisionKey);
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'OpenFile()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("OpenFile()", msg, tok);
                throw;
            }

            writeTrace("OpenFile()", "Exit", tok);
            return outVal;
        }
        /// <summary>
        /// Gets the list of branches and tags in the repository
        /// </summary>
        /// <param name="token">The security token</param>
        /// <returns>The list of branches</returns>
        public List<VersionControlBranch> RetrieveBranches(object token)
        {
            Token tok = (Token)token;
            writeTrace("RetrieveBranches()", "Enter", tok);

            List<VersionControlBranch> branches = new List<VersionControlBranch>();

            // Subversion does not work well with the branches because they don't have
            // a way to distinguish between a folder and branch.
            // We do our best with what we're given
            try
            {
                if (tok.custom.StandardLayout)
                {
                    // Add Trunk
                    VersionControlBranch trunk = new VersionControlBranch();
                    // In standard layout the trunk's key is the configured trunk folder, so file
                    // and log paths built from it point at that folder.
                    trunk.BranchKey = tok.custom.Trunk;
                    trunk.IsDefault = true;
                    branches.Add(trunk);
                    // Add all entries in Branches
                    List<VersionControlFolder> branchFolders = getFolders(tok, Utilities.CombinePath(tok.connection, tok.custom.Branches));
                    if (branchFolders != null && branchFolders.Count > 0)
                    {
                        foreach (VersionControlFolder item in branchFolders)
                        {
                            VersionControlBranch branch = new VersionControlBranch();
                            // Keys are relative to the connection, e.g. "branches/feature1",
                            // matching how branchKey is combined with the connection elsewhere.
                            branch.BranchKey = Utilities.CombinePath(tok.custom.Branches, item.Name);
                            branch.IsDefault = false;
                            branches.Add(branch);
                        }
                    }
                    // Add all entries in Tags
                    List<VersionControlFolder> tagFolders = getFolders(tok, Utilities.CombinePath(tok.connection, tok.custom.Tags));
                    if (tagFolders != null && tagFolders.Count > 0)
                    {
                        foreach (VersionControlFolder item in tagFolders)
                        {
                            VersionControlBranch branch = new VersionControlBranch();
                            branch.BranchKey = Utilities.CombinePath(tok.custom.Tags, item.Name);
                            branch.IsDefault = false;
                            branches.Add(branch);
                        }
                    }
                }
                else
                {
                    // Add Trunk
                    VersionControlBranch trunk = new VersionControlBranch();
                    // Without standard layout this "Trunk" is only a name; branch-based path
                    // building is skipped since StandardLayout is false.
                    trunk.BranchKey = "Trunk";
                    trunk.IsDefault = true;
                    branches.Add(trunk);
                }
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'RetrieveBranches()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("RetrieveBranches()", msg, tok);
                throw;
            }
            writeTrace("RetrieveBranches()", "Exit", tok);
            return branches;
        }

        /// <summary>
        /// Gets the list of files for a particular repository
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="folderKey">The key/index for the folder to retrieve</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The list of files</returns>
        /// <remarks>Not supported by this provider</remarks>
        /// <exception cref="System.NotSupportedException"></exception>
        public List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string branchKey)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns a list of files associated with a specific revision
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="revisionKey">The key/index of the revision</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The list of outstanding files for that revision</returns>
        /// <remarks>If no branch specified then main trunk is used</remarks>
        public List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string branchKey)
        {
            Token tok = (Token)token;
            writeTrace("RetrieveFilesForRevision()", "Enter", tok);

            List<VersionControlFile> outVal = new List<VersionControlFile>();
            try
            {
                outVal = getFilesInRevision(tok, revisionKey, branchKey);
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'RetrieveFilesForRevision()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("RetrieveFilesForRevision()", msg, tok);
                throw;
            }

            writeTrace("RetrieveFilesForRevision()", "Exit", tok);
            return outVal;
        }

        /// <summary>
        /// Gets a particular folder within the specified branch
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="folderKey">The key/index for the folder to retrieve</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The folder</returns>
        public VersionControlFolder RetrieveFolder(object token, string folderKey, string branchKey)
        {
            Token tok = (Token)token;
            writeTrace("RetrieveFolder()", "Enter", tok);

            VersionControlFolder outVal = null;
            try
            {
                outVal = getFolder(tok, folderKey);
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'RetrieveFolder()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("RetrieveFolder()", msg, tok);
                throw;
            }
            writeTrace("RetrieveFolder()", "Exit", tok);
            return outVal;
        }

        /// <summary>
        /// Gets the list of folders within the parent folder
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="parentFolderKey">The key/index of the parent folder (blank to get the root folder)</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The list of folders under the parent</returns>
        /// <remarks>Not supported by this provider</remarks>
        /// <exception cref="System.NotSupportedException"></exception>
        public List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey, string branchKey)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets all of the revisions for the specified branch
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <returns>The revision</returns>
        /// <remarks>If no branch specified then main trunk is used</remarks>
        public List<VersionControlRevision> RetrieveRevisions(object token, string branchKey)
        {
            Token tok = (Token)token;
            writeTrace("RetrieveRevisions()", "Enter", tok);

            List<VersionControlRevision> retVal = new List<VersionControlRevision>();
            try
            {
                retVal = getAllRevisions(tok, branchKey);
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'RetrieveRevisions()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("RetrieveRevisions()", msg, tok);
                throw;
            }

            writeTrace("RetrieveRevisions()", "Exit", tok);
            return retVal;
        }

        /// <summary>
        /// Closes an outstanding file filestream
        /// </summary>
        /// <param name="versionControlFileStream">The file stream object to close</param>
        public void CloseFile(VersionControlFileStream versionControlFileStream)
        {
            try
            {
                // Close the file
                versionControlFileStream.DataStream.Close();

                // First we need to attempt to delete any outstanding temp files
                List<string> failedList = new List<string>();
                foreach (string fileToDelete in _deleteList)
                {
                    if (!deleteFile(fileToDelete))
                    {
                        failedList.Add(fileToDelete);
                    }
                }
                // Paths that still fail stay queued and are retried on the next CloseFile.
                _deleteList = failedList;

                // Now delete this file
                bool tryAgain = true;

                int attempt = 0;
                while (tryAgain)
                {
                    attempt++;
                    // Up to five tries, 500 ms apart, so about two seconds at most before the path
                    // is queued.
                    if (attempt <= 5)
                    {
                        // Delete the file
                        if (!deleteFile(versionControlFileStream.LocalPath))
                        {
                            // Wait and try again
                            System.Threading.Thread.Sleep(500);
                        }
                        else
                        {
                            tryAgain = false;
                        }
                    }
                    else
                    {
                        // Timeout, add it to the list of outstanding ones and forget it.
                        tryAgain = false;
                        _deleteList.Add(versionControlFileStream.LocalPath);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'CloseFile()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Initializes the repository driver
        /// </summary>
        /// <param name="connection">The URL used to connect to the repository</param>
        /// <param name="credentials">The username and password to authenticate with Subversion</param>
        /// <param name="parameters">A list of extra parameters</param>
        /// <param name="eventLog">A Windows Event Log object that can be used to log errors</param>
        /// <param name="cacheFolder">A folder where the plugin can cache files if needed</param>
        /// <param name="custom01">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom02">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom03">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom04">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom05">A user-defined custom field from configuration for Subversion</param>
        /// <returns>
        /// A 'token' for the repository connection that is then submitted for all other methods
        /// </returns>
        public object Initialize(String connection, NetworkCredential credentials, Dictionary<String, String> parameters, EventLog eventLog, String cacheFolder, String custom01, String custom02, String custom03, String custom04, String custom05)
        {
            object token = null;
            Token tok = new Token();

            try
            {
                // Save the event log
                _eventLog = eventLog;

                // Grab the credentials for the SvnClient object below.
                if (credentials.UserName.ToLowerInvariant() == "anonymous")
                {
                    credentials.UserName = "";
                }
                if (credentials.Password.ToLowerInvariant() == "anonymous")
                {
                    credentials.Password = "";
                }

                // Fill in the token, with the username and password
                tok.connection = new Uri(connection).AbsoluteUri;
                tok.credentials = credentials;
                tok.parameters = parameters;
                // custom01 must read "true" or "false"; anything else turns file logging off.
                if (!Boolean.TryParse(custom01, out tok.custom.LogToFile))
                {
                    tok.custom.LogToFile = false;
                }

                // Trunk, Branches and Tags must all be set for StandardLayout; if any is blank,
                // branches are ignored and the connection root is used.
                tok.custom.Trunk = custom02;
                tok.custom.Branches= custom03;
                tok.custom.Tags= custom04;
                tok.custom.Custom05= custom05;

                token = tok;

            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'Initialize()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("Initialize", msg, tok);
                throw;
            }
            writeTrace("Initialize", "Exit", tok);
            return token;
        }

        /// <summary>
        /// Tests the connection to a Subversion  using the specified URL and credentials
        /// </summary>
        /// <param name="connection">The URL used to connect to the repository</param>
        /// <param name="credentials">The username/password to use to authenticate with Subversion</param>
        /// <param name="parameters">A list of extra parameters</param>
        /// <param name="eventLog">A Windows Event Log object that can be used to log errors</param>
        /// <param name="cacheFolder">A folder where the plugin can cache files if needed</param>
        /// <param name="custom01">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom02">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom03">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom04">A user-defined custom field from configuration for Subversion</param>
        /// <param name="custom05">A user-defined custom field from configuration for Subversion</param>
        /// <returns>
        /// A true/false value if we connected successfully to the repository 
        /// </returns>
        public bool TestConnection(String connection, NetworkCredential credentials, Dictionary<String, String> parameters, EventLog eventLog, String cacheFolder, String custom01, String custom02, String custom03, String custom04, String custom05)
        {
            // Save the event log
            _eventLog = eventLog;
            Token tok = new Token();

            // Wrap in a try/catch since we don't want to raise an exception, only log it in the evenlog
            try
            {
                bool outValue = false;

                // Grab the credentials for the SvnClient object below.
                if (credentials.UserName.ToLowerInvariant() == "anonymous")
                {
                    credentials.UserName = "";
                }
                if (credentials.Password.ToLowerInvariant() == "anonymous")
                {
                    credentials.Password = "";
                }

                bool LogToFile;
                if (!Boolean.TryParse(custom01, out LogToFile))
                {
                    LogToFile = false;
                }

                // Attempt to connect
                using (SpiraSVNClient client = new SpiraSVNClient(credentials, LogToFile, connection))
                {
                    client.GetInfo(new Uri(connection), out SvnInfoEventArgs info);
                    // If we made it this far, then connection is successful
                    outValue = true;
                }
                return outValue;
            }
            catch (Exception ex)
            {
                Utilities.TryWriteToEventLog(_eventLog, ex.Message, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Gets the revisions since a certain date
        /// </summary>
        /// <param name="token">The security token</param>
        /// <param name="branchKey">The key/index for the branch used</param>
        /// <param name="newerThan">The date to get revisions newer than</param>
        /// <returns>The revision</returns>
        /// <remarks>If no branch specified then main trunk is used</remarks>
        public List<VersionControlRevision> RetrieveRevisionsSince(object token, string branchKey, DateTime newerThan)
        {
            Token tok = (Token)token;
            writeTrace("RetrieveRevisionsSince()", "Enter", tok);

            List<VersionControlRevision> retVal = new List<VersionControlRevision>();
            try
            {
                retVal = GetRecentRevisions(tok, newerThan, branchKey);
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'RetrieveRevisionsSince()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("RetrieveRevisionsSince()", msg, tok);
                throw;
            }
            writeTrace("RetrieveRevisionsSince()", "Exit", tok);
            return retVal;
        }

        public List<VersionControlDirectoryEntry> RetrieveFolderFileHierarchy(object token, string branchKey, string path = null)
        {
            Token tok = (Token)token;
            writeTrace("SubversionProviderRetrieveFolderFileHierarchy()", "Enter", tok);

            try
            {
                // In standard layout an empty path or the bare connection is redirected into the
                // branch, so the tree shown is that branch, not the whole repository.
                if (tok.custom.StandardLayout)
                {
                    if (String.IsNullOrEmpty(path) || path == tok.connection)
                    {
                        path = Utilities.CombinePath(tok.connection, branchKey);
                    }
                }

                List<VersionControlDirectoryEntry> retVal = GetFolderFileHierarchy(tok, path, branchKey);
                writeTrace("SubversionProviderRetrieveFolderFileHierarchy()", "Exit", tok);
                return retVal;
            }
            catch (Exception ex)
            {
                string msg = "Error occured in 'SubversionProviderRetrieveFolderFileHierarchy()': " + Environment.NewLine + Environment.NewLine + Utilities.DecodeException(ex);
                Utilities.TryWriteToEventLog(_eventLog, msg, EventLogEntryType.Error);
                writeTrace("SubversionProviderRetrieveFolderFileHierarchy()", msg, tok);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// This class is given to the SVNClient instance upon creation.  
        /// This allows us to avoid the use of Clients that have an interface popup.
        /// 
        /// Everything is pre-filled and preloaded so the default responses are fine.
        /// </summary>
        public class SpiraSecurityHandler : IUIService
        {
            /// <summary>
            /// Returns a stat of false so that we continue forward
            /// </summary>
            /// <param name="component">Not used</param>
            /// <returns>False</returns>
            public bool CanShowComponentEditor(object component)
            {
                return false;
            }

            /// <summary>
            /// Not Used
            /// </summary>
            /// <returns>Null</returns>
            public IWin32Window GetDialogOwnerWindow()
            {
                return null;
            }

            /// <summary>
            /// Not Used
            /// </summary>
            public void SetUIDirty()
            {
            }

            /// <summary>
            /// Returns False
            /// </summary>
            /// <param name="component">Not Used</param>
            /// <param name="parent">Not Used</param>
            /// <returns>False</returns>
            public bool ShowComponentEditor(object component, IWin32Window parent)
            {
                return false;
            }

            /// <summary>
            /// Returns OK
            /// </summary>
            /// <param name="form">Not Used</param>
            /// <returns>OK</returns>
            public DialogResult ShowDialog(Form form)
            {
                return DialogResult.OK;
            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="message">Not Used</param>
            public void ShowError(string message)
            {

            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="ex">Not Used</param>
            public void ShowError(Exception ex)
            {

            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="ex">Not Used</param>
            /// <param name="message">Not Used</param>
            public void ShowError(Exception ex, string message)
            {

            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="message">Not Used</param>
            public void ShowMessage(string message)
            {

            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="message">Not Used</param>
            /// <param name="caption">Not Used</param>
            public void ShowMessage(string message, string caption)
            {

            }

            /// <summary>
            /// Ignores
            /// </summary>
            /// <param name="message">Not Used</param>
            /// <param name="caption">Not Used</param>
            /// <param name="buttons">Not Used</param>
            /// <returns>OK</returns>
            public DialogResult ShowMessage(string message, string caption, MessageBoxButtons buttons)
            {
                return DialogResult.OK;
            }

            /// <summary>
            /// Returns false
            /// </summary>
            /// <param name="toolWindow">Not Used</param>
            /// <returns>False</returns>
            public bool ShowToolWindow(Guid toolWindow)
            {
                return false;
            }

            public System.Collections.IDictionary Styles
            {
                get { return new Dictionary<int, string>(); }
            }

        }

        #region Private Classes

        /// <summary>
        /// A security token used to represent access to a particular repository
        /// </summary>
        private class Token
        {
            public string connection;
            public NetworkCredential credentials;
            public Dictionary<string, string> parameters;

            public CustomParams custom = new CustomParams();

            public class CustomParams
            {
                public bool LogToFile;
                public string Trunk;
                public string Branches;
                public string Tags;
                public string Custom05;

                public bool StandardLayout
                {
                    // True only when all three folder names are set; used everywhere to decide
                    // whether branch paths are joined to the connection.
                    get { return !String.IsNullOrEmpty(Trunk) && !String.IsNullOrEmpty(Branches) && !String.IsNullOrEmpty(Tags); }
                }
            }
        }

        #endregion

    }

}
