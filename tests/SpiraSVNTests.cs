/*
 * Exercises the Subversion plug-in through its host interfaces against the shared fixture
 * repository, whose seven revisions, branch and tag copies, and dates give known answers. Each
 * test gets a connection token from Initialize and passes it to the retrieval calls. Opened files
 * are read and closed through Read. A few tests drive the client wrapper directly to check diff
 * summaries and how failures map to the plug-in's typed exceptions. One test starts a local
 * svnserve with a password file to check authentication.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider;
using Branonor.SpiraTest.PlugIns;
using SharpSvn;
using Xunit;
using Action = Branonor.SpiraTest.PlugIns.VersionControlFile.VersionControlActionEnum;

namespace SpiraSVN.Tests
{
    /// <summary>
    /// xUnit builds one Repository for the whole class and disposes it after the last test, so the
    /// tests read the repository and do not change it.
    /// </summary>
    public class SpiraSVNTests : IClassFixture<Repository>
    {
        private readonly Repository _repository;
        /// <summary>
        /// A fresh plug-in for each test, since xUnit creates a new class instance per test.
        /// </summary>
        private readonly Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider.SpiraSVN _plugIn = new Branonor.SpiraTeam.PlugIns.VersionControl.SubversionProvider.SpiraSVN();

        public SpiraSVNTests(Repository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Defaults to the fixture URL and an anonymous credential; with standardLayout false, the
        /// trunk, branches and tags folder names are passed empty. The "false" argument keeps the
        /// trace log off, as the Custom01 test shows.
        /// </summary>
        private object Initialize(string url = null, string user = "anonymous", string password = "anonymous", bool standardLayout = true)
        {
            IVersionControlPlugIn2 host = _plugIn;
            string Folder(string name) => standardLayout ? name : "";
            return host.Initialize(url ?? _repository.Url, new NetworkCredential(user, password), null, null, null, "false", Folder("trunk"), Folder("branches"), Folder("tags"), null);
        }

        private static string Read(IVersionControlPlugIn2 host, VersionControlFileStream file)
        {
            // Read to the end before CloseFile, which the OpenFile test shows deletes the local
            // copy behind the stream.
            string content = new StreamReader(file.DataStream).ReadToEnd();
            host.CloseFile(file);
            return content;
        }

        [Fact]
        public void Initialize_Custom01TurnsTheTraceLogOn()
        {
            IVersionControlPlugIn2 host = _plugIn;
            string trace = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Branonor\SpiraTeam\Subversion\trace.log";
            // Deleted first so a log left by an earlier run cannot make the test pass.
            File.Delete(trace);
            host.RetrieveBranches(Initialize());
            Assert.False(File.Exists(trace));
            // The same call with the flag set to "true"; the log then names the method that ran.
            host.RetrieveBranches(host.Initialize(_repository.Url, new NetworkCredential(), null, null, null, "true", "trunk", "branches", "tags", null));
            Assert.Contains("RetrieveBranches()", File.ReadAllText(trace));
        }

        [Fact]
        public void TestConnection_AnswersWhetherTheRepositoryAnswers()
        {
            IVersionControlPlugIn2 host = _plugIn;
            Assert.True(host.TestConnection(_repository.Url, new NetworkCredential("anonymous", "anonymous"), null, null, null, "false", null, null, null, null));
            // A URL with no repository behind it gives false rather than an exception.
            Assert.False(host.TestConnection(_repository.Url + "-missing", new NetworkCredential("anonymous", "anonymous"), null, null, null, "false", null, null, null, null));
        }

        [Fact]
        public void CheckIfCacheNeedsRefresh_OnlyWhenTheKeyIsBelowTheHead()
        {
            object token = Initialize();
            IVersionControlPlugIn3 host = _plugIn;
            // Head is 7, so a cached key of 6 is stale and 7 is current; an empty key asks for no
            // refresh.
            Assert.True(host.CheckIfCacheNeedsRefresh(token, DateTime.Now, "6"));
            Assert.False(host.CheckIfCacheNeedsRefresh(token, DateTime.Now, "7"));
            Assert.False(host.CheckIfCacheNeedsRefresh(token, DateTime.Now, ""));
        }

        [Fact]
        public void RetrieveBranches_TrunkBranchesAndTagsOnlyInTheStandardLayout()
        {
            IVersionControlPlugIn2 host = _plugIn;
            List<VersionControlBranch> branches = host.RetrieveBranches(Initialize());
            // Trunk comes first and is the only default; b1 and v1 are the copies made in
            // revisions 4 and 5.
            Assert.Equal(new[] { "trunk", "branches/b1", "tags/v1" }, branches.Select(b => b.BranchKey));
            Assert.Equal(new[] { true, false, false }, branches.Select(b => b.IsDefault));

            // Without layout folders the whole repository is one branch, keyed "Trunk".
            VersionControlBranch only = Assert.Single(host.RetrieveBranches(Initialize(standardLayout: false)));
            Assert.Equal("Trunk", only.BranchKey);
        }

        [Fact]
        public void RetrieveRevisions_GivesEachRevisionOfTheBranch()
        {
            IVersionControlPlugIn2 host = _plugIn;
            List<VersionControlRevision> revisions = host.RetrieveRevisions(Initialize(), "trunk");
            // Newest first; 4 and 5 are absent because those copies did not change trunk.
            Assert.Equal(new[] { "7", "6", "3", "2", "1" }, revisions.Select(r => r.RevisionKey));
            // Index 2 of 7, 6, 3, 2, 1 is revision 3, whose name is its number padded to four
            // digits.
            VersionControlRevision edit = revisions[2];
            Assert.Equal("rev0003", edit.Name);
            Assert.Equal("alice", edit.Author);
            Assert.Equal("edit notes", edit.Message);
            // The svn:date was midnight UTC, and DateTime equality compares ticks while ignoring
            // Kind, so this checks the UTC clock value.
            Assert.Equal(new DateTime(2020, 1, 3), edit.UpdateDate);
        }

        [Fact]
        public void RetrieveRevisionsSince_StartsAtTheRevisionOfTheDate()
        {
            IVersionControlPlugIn2 host = _plugIn;
            // The cutoff falls at noon of revision 3's day, after revision 3 but before revision
            // 6.
            List<VersionControlRevision> revisions = host.RetrieveRevisionsSince(Initialize(), "trunk", new DateTime(2020, 1, 3, 12, 0, 0, DateTimeKind.Utc));
            // Oldest first here, and revision 3 is kept as the revision in effect at the cutoff,
            // even though it is dated before it.
            Assert.Equal(new[] { "3", "6", "7" }, revisions.Select(r => r.RevisionKey));
        }

        [Fact]
        public void RetrieveFilesForRevision_GivesTheChangedFileWithItsInformation()
        {
            IVersionControlPlugIn2 host = _plugIn;
            // Revision 3 changed only notes.txt.
            VersionControlFile file = Assert.Single(host.RetrieveFilesForRevision(Initialize(), "3", "trunk"));
            Assert.Equal("/notes.txt", file.FileKey);
            Assert.Equal("notes.txt", file.Name);
            Assert.Equal(Action.Edit, file.Action);
            // Author, revision and size describe the file at head, not at revision 3: revision 7
            // wrote "three", which is 5 bytes.
            Assert.Equal("bob", file.Author);
            Assert.Equal("7", file.RevisionKey);
            Assert.Equal(5, file.Size);
        }

        [Fact]
        public void RetrieveFilesForRevision_ActionsAndKeysRelativeToTheBranch()
        {
            IVersionControlPlugIn2 host = _plugIn;
            object token = Initialize();
            // Keys are relative to the branch with a leading slash; sorting keeps the check
            // independent of the order the plug-in returns.
            Assert.Equal(new[] { "/notes.txt:Create", "/sub/todo.txt:Create" }, host.RetrieveFilesForRevision(token, "2", "trunk").Select(f => f.FileKey + ":" + f.Action).OrderBy(k => k));
            Assert.Equal(new[] { "/sub/todo.txt:Delete" }, host.RetrieveFilesForRevision(token, "6", "trunk").Select(f => f.FileKey + ":" + f.Action));
            // Revision 7 removed and re-added notes.txt in one commit, which the plug-in reports
            // as Rename.
            Assert.Equal(new[] { "/notes.txt:Rename" }, host.RetrieveFilesForRevision(token, "7", "trunk").Select(f => f.FileKey + ":" + f.Action));
        }

        [Fact]
        public void RetrieveFolder_GivesTheKeyAndName()
        {
            IVersionControlPlugIn2 host = _plugIn;
            // The key is given as a full URL with a trailing slash.
            VersionControlFolder folder = host.RetrieveFolder(Initialize(), _repository.Url + "/trunk/sub/", "trunk");
            // The key comes back exactly as passed, while the name drops the parent path and the
            // slash.
            Assert.Equal(_repository.Url + "/trunk/sub/", folder.FolderKey);
            Assert.Equal("sub", folder.Name);
        }

        [Fact]
        public void RetrieveFolderFileHierarchy_ListsTheBranchRecursively()
        {
            IVersionControlPlugIn3 host = _plugIn;
            List<VersionControlDirectoryEntry> entries = host.RetrieveFolderFileHierarchy(Initialize(), "branches/b1");
            // Paths are relative to the branch, and the folder is listed before its contents.
            Assert.Equal(new[] { "/notes.txt:False", "/sub:True", "/sub/todo.txt:False" }, entries.Select(e => e.PathKey + ":" + e.IsFolder));
            VersionControlDirectoryEntry notes = entries[0];
            Assert.Equal("notes.txt", notes.Name);
            // Last changed by the edit in revision 3, not by the copy in revision 4; "one",
            // newline, "two" is 7 bytes.
            Assert.Equal("rev0003", notes.Revision);
            Assert.Equal("alice", notes.Author);
            Assert.Equal(7, notes.Size);
        }

        [Fact]
        public void OpenFile_GivesTheContentAtARevisionOrHead_AndCloseFileDeletesIt()
        {
            IVersionControlPlugIn2 host = _plugIn;
            object token = Initialize();
            // A path relative to the branch, at revision 2, gives the first content.
            Assert.Equal("one", Read(host, host.OpenFile(token, "notes.txt", "2", "trunk")));
            // A full URL with an empty revision gives the head content.
            VersionControlFileStream head = host.OpenFile(token, _repository.Url + "/trunk/notes.txt", "", "trunk");
            Assert.True(File.Exists(head.LocalPath));
            Assert.Equal("three", Read(host, head));
            // CloseFile, called inside Read, removed the local copy.
            Assert.False(File.Exists(head.LocalPath));
        }

        [Fact]
        public void OpenFile_OfAMissingFileIsNotFound()
        {
            IVersionControlPlugIn2 host = _plugIn;
            Assert.Throws<VersionControlArtifactNotFoundException>(() => host.OpenFile(Initialize(), "missing.txt", "", "trunk"));
        }

        [Fact]
        public void SpiraSVNClient_GivesTheDiffSummaryBetweenTwoRevisions()
        {
            using (SpiraSVNClient client = new SpiraSVNClient(new NetworkCredential(), false, "test"))
            {
                Collection<SvnDiffSummaryEventArgs> diffs = null;
                Assert.True(client.GetDiffSummary(SpiraSVNClient.getTarget(_repository.Url + "/trunk", "2"), SpiraSVNClient.getTarget(_repository.Url + "/trunk", "6"), new SvnDiffSummaryArgs(), ref diffs));
                Assert.Equal(new[] { "notes.txt:Modified", "sub/todo.txt:Deleted" }, diffs.Select(d => d.Path + ":" + d.DiffKind).OrderBy(k => k));
            }
        }

        [Fact]
        public void SpiraSVNClient_ReportsFailuresAsThePlugInsTypedErrors()
        {
            using (SpiraSVNClient client = new SpiraSVNClient(new NetworkCredential(), false, "test"))
            {
                Collection<SvnInfoEventArgs> info = null;
                // A missing path maps to the not-found exception.
                Assert.Throws<VersionControlArtifactNotFoundException>(() => client.GetInfo(SpiraSVNClient.getTarget(_repository.Url + "/missing"), new SvnInfoArgs(), ref info));
                Collection<SvnLogEventArgs> log = null;
                // Head is 7, so a log of revision 99 fails and maps to the general exception,
                // leaving the ref argument unset.
                Assert.Throws<VersionControlGeneralException>(() => client.GetLog(new Uri(_repository.Url), new SvnLogArgs(new SvnRevisionRange(99, 99)), ref log));
                Assert.Null(log);
            }
        }

        [Fact]
        public void Svnserve_OpensWithTheRightPassword_AndRefusesAWrongOneOrAnonymous()
        {
            // The config and password files go beside the repository, not in it; svnserve's root
            // is the fixture folder, so the URL path /repo names the repository.
            string config = Path.Combine(_repository.Folder, "svnserve.conf");
            File.WriteAllText(Path.Combine(_repository.Folder, "passwd"), "[users]\nalice = secret\nanonymous = anonymous\n");
            // Anonymous users get no access, and signed-in users can only read.
            File.WriteAllText(config, "[general]\nanon-access = none\nauth-access = read\npassword-db = " + Path.Combine(_repository.Folder, "passwd") + "\n");
            // Binding port 0 lets the system pick a free port, which is released again for
            // svnserve to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (Process svnserve = Process.Start(new ProcessStartInfo("svnserve", "-d --foreground --listen-host 127.0.0.1 --listen-port " + port + " -r " + _repository.Folder + " --config-file " + config) { UseShellExecute = false }))
            {
                try
                {
                    // Polls up to 50 times at 100 ms, about five seconds, until svnserve accepts a
                    // connection; if it never does, the assertions below fail instead.
                    for (int tries = 0; tries < 50 && !Connects(port); tries++)
                    {
                        Thread.Sleep(100);
                    }
                    IVersionControlPlugIn2 host = _plugIn;
                    string url = "svn://127.0.0.1:" + port + "/repo";
                    Assert.Equal("one", Read(host, host.OpenFile(Initialize(url, "alice", "secret"), "notes.txt", "2", "trunk")));
                    Assert.Throws<VersionControlAuthenticationException>(() => host.OpenFile(Initialize(url, "alice", "wrong"), "notes.txt", "2", "trunk"));
                    // "anonymous" is sent as no user at all, which this server refuses
                    Assert.Throws<VersionControlAuthenticationException>(() => host.OpenFile(Initialize(url), "notes.txt", "2", "trunk"));
                }
                finally
                {
                    // With --foreground, svnserve runs until it is killed, so it is stopped here
                    // even when an assertion throws.
                    svnserve.Kill();
                }
            }
        }

        private static bool Connects(int port)
        {
            try
            {
                // Opening a connection and closing it at once is enough to show the server is
                // listening.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
