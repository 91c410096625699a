// Stand-in for the host program's plug-in interface assembly, which can't be had here: the two
// interfaces that SpiraSVN implements, and the data classes and exceptions that the plug-in uses,
// with the members that it uses. The host itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Branonor.SpiraTest.PlugIns
{
    /// <summary>
    /// The calls that the host makes on a version control plug-in
    /// </summary>
    public interface IVersionControlPlugIn2
    {
        object Initialize(String connection, NetworkCredential credentials, Dictionary<String, String> parameters, EventLog eventLog, String cacheFolder, String custom01, String custom02, String custom03, String custom04, String custom05);
        bool TestConnection(String connection, NetworkCredential credentials, Dictionary<String, String> parameters, EventLog eventLog, String cacheFolder, String custom01, String custom02, String custom03, String custom04, String custom05);
        List<VersionControlBranch> RetrieveBranches(object token);
        List<VersionControlRevision> RetrieveRevisions(object token, string branchKey);
        List<VersionControlRevision> RetrieveRevisionsSince(object token, string branchKey, DateTime newerThan);
        List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string branchKey);
        List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string branchKey);
        VersionControlFolder RetrieveFolder(object token, string folderKey, string branchKey);
        List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey, string branchKey);
        VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey, string branchKey);
        void CloseFile(VersionControlFileStream versionControlFileStream);
    }

    /// <summary>
    /// The later calls that the host makes on a version control plug-in
    /// </summary>
    public interface IVersionControlPlugIn3
    {
        bool CheckIfCacheNeedsRefresh(object token, DateTime lastCacheDate, string lastRevisionkey);
        List<VersionControlDirectoryEntry> RetrieveFolderFileHierarchy(object token, string branchKey, string path = null);
    }

    /// <summary>
    /// A file in the repository
    /// </summary>
    public class VersionControlFile
    {
        public enum VersionControlActionEnum
        {
            Unknown,
            Nothing,
            Create,
            Edit,
            Delete,
            Rename
        }

        public string FileKey { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
        public string Author { get; set; }
        public string Revision { get; set; }
        public string RevisionKey { get; set; }
        public DateTime LastUpdated { get; set; }
        public VersionControlActionEnum Action { get; set; }
    }

    /// <summary>
    /// A folder in the repository
    /// </summary>
    public class VersionControlFolder
    {
        public string FolderKey { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A revision (commit) in the repository
    /// </summary>
    public class VersionControlRevision
    {
        public string RevisionKey { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Message { get; set; }
        public DateTime UpdateDate { get; set; }
        public bool ContentChanged { get; set; }
        public bool PropertiesChanged { get; set; }
    }

    /// <summary>
    /// A branch in the repository
    /// </summary>
    public class VersionControlBranch
    {
        public string BranchKey { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// An opened file's content
    /// </summary>
    public class VersionControlFileStream
    {
        public string FileKey { get; set; }
        public string RevisionKey { get; set; }
        public string LocalPath { get; set; }
        public Stream DataStream { get; set; }
        public bool IsRedirect { get; set; }
    }

    /// <summary>
    /// A folder or file in the repository's hierarchy
    /// </summary>
    public class VersionControlDirectoryEntry
    {
        public string PathKey { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public int Size { get; set; }
        public string Author { get; set; }
        public string Revision { get; set; }
        public string RevisionKey { get; set; }
    }

    /// <summary>
    /// The credentials were refused by the repository
    /// </summary>
    public class VersionControlAuthenticationException : Exception
    {
        public VersionControlAuthenticationException(string message) : base(message) { }
    }

    /// <summary>
    /// The repository, path or file could not be found
    /// </summary>
    public class VersionControlArtifactNotFoundException : Exception
    {
        public VersionControlArtifactNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// Any other failure of the repository
    /// </summary>
    public class VersionControlGeneralException : Exception
    {
        public VersionControlGeneralException(string message) : base(message) { }
    }
}
