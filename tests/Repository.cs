/*
 * Builds a throwaway Subversion repository for the tests. A uniquely named temp folder holds a
 * repository made by svnadmin, seven revisions committed with svnmucc, and an svn:date on each
 * revision one day after the previous one. Every tool call goes through Run, which throws with the
 * tool's output on a nonzero exit. Content files supply both the text of file puts and the values
 * of revision properties. Dispose removes the whole folder, taking the repository and the content
 * files with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SpiraSVN.Tests
{
    /// <summary>
    /// A repository made with svnadmin in a temporary folder: trunk with a subfolder, one branch,
    /// one tag, and revisions by two authors that add, edit, delete and replace files
    /// </summary>
    public class Repository : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps separate runs from sharing a repository; the folder also
        /// holds the Content files and anything tests write beside the repository.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "spirasvn-" + Guid.NewGuid().ToString("N"));

        public string RepositoryPath => Path.Combine(Folder, "repo");

        public string Url => new Uri(RepositoryPath).AbsoluteUri;

        public Repository()
        {
            Directory.CreateDirectory(Folder);
            Run("svnadmin", "create", RepositoryPath);
            // Revision numbers follow commit order, 1 to 7; revisions 4 and 5 only copy trunk as
            // it stood at revision 3, so trunk's own history skips them.
            Commit("alice", "layout", "mkdir", "trunk", "mkdir", "branches", "mkdir", "tags", "mkdir", "trunk/sub");
            Commit("bob", "add notes", "put", Content("one"), "trunk/notes.txt", "put", Content("todo"), "trunk/sub/todo.txt");
            Commit("alice", "edit notes", "put", Content("one\ntwo"), "trunk/notes.txt");
            Commit("alice", "branch", "cp", "HEAD", "trunk", "branches/b1");
            Commit("alice", "tag", "cp", "HEAD", "trunk", "tags/v1");
            Commit("bob", "delete todo", "rm", "trunk/sub/todo.txt");
            // Removing and re-adding the same path in one commit makes a replacement rather than
            // an edit.
            Commit("bob", "replace notes", "rm", "trunk/notes.txt", "put", Content("three"), "trunk/notes.txt");
            // One day a revision, from 2020-01-01 on
            for (int revision = 1; revision <= 7; revision++)
            {
                // svnadmin reads the property value from a file, hence Content; each revision gets
                // midnight UTC of its own day, so dated queries can fall between revisions.
                Run("svnadmin", "setrevprop", RepositoryPath, "-r", revision.ToString(), "svn:date", Content("2020-01-0" + revision + "T00:00:00.000000Z"));
            }
        }

        private void Commit(string author, string message, params string[] actions)
        {
            // Action paths are relative to the -U root, and --username sets the author recorded on
            // the revision.
            Run("svnmucc", new[] { "--non-interactive", "-U", Url, "-m", message, "--username", author }.Concat(actions).ToArray());
        }

        private string Content(string text)
        {
            string file = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, text);
            return file;
        }

        public static void Run(string program, params string[] arguments)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument.
            ProcessStartInfo startInfo = new ProcessStartInfo(program, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read in full before the wait, and their combined text becomes
                // the error message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " failed: " + output);
                }
            }
        }

        public void Dispose()
        {
            // Recursive, so the repository and every Content file go with the folder.
            Directory.Delete(Folder, true);
        }
    }
}
