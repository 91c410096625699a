// Stand-in for the SharpSvn library, whose package is Windows-only and aborts under Mono: the
// client calls that the plug-in makes, each done by running Debian's Subversion client, svn,
// non-interactively with --xml output and reading what it prints.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SharpSvn.Security;

namespace SharpSvn
{
    /// <summary>
    /// A Subversion client that runs the svn command line program
    /// </summary>
    public class SvnClient : IDisposable
    {
        private string _configDir;

        public SvnAuthentication Authentication { get; } = new SvnAuthentication();

        public SvnClientConfiguration Configuration { get; } = new SvnClientConfiguration();

        /// <summary>
        /// Uses the folder as svn's configuration folder; svn creates it when it is missing
        /// </summary>
        public void LoadConfiguration(string path, bool ensurePath)
        {
            _configDir = LocalPath(path);
            if (ensurePath)
            {
                Directory.CreateDirectory(_configDir);
            }
        }

        public bool GetInfo(SvnTarget target, out SvnInfoEventArgs info)
        {
            Collection<SvnInfoEventArgs> list;
            GetInfo(target, new SvnInfoArgs(), out list);
            info = list.FirstOrDefault();
            return true;
        }

        /// <summary>
        /// The args are ignored in this stub, unlike SharpSvn, which applies SvnInfoArgs options
        /// such as depth and revision.
        /// </summary>
        public bool GetInfo(SvnTarget target, SvnInfoArgs args, out Collection<SvnInfoEventArgs> info)
        {
            info = new Collection<SvnInfoEventArgs>();
            foreach (XElement entry in RunXml("info", target.SvnArgument).Root.Elements("entry"))
            {
                XElement commit = entry.Element("commit");
                info.Add(new SvnInfoEventArgs
                {
                    Path = (string)entry.Attribute("path"),
                    Uri = new Uri((string)entry.Element("url")),
                    RepositorySize = (long?)entry.Attribute("size") ?? 0,
                    LastChangeRevision = (long)commit.Attribute("revision"),
                    LastChangeAuthor = (string)commit.Element("author"),
                    LastChangeTime = ParseDate(commit.Element("date"))
                });
            }
            return true;
        }

        public bool GetList(SvnTarget target, SvnListArgs args, out Collection<SvnListEventArgs> list)
        {
            list = new Collection<SvnListEventArgs>();
            XElement listed = RunXml("list", "--depth", SvnDepthName(args.Depth), target.SvnArgument).Root.Element("list");
            string baseUri = ((string)listed.Attribute("path")).TrimEnd('/') + "/";
            foreach (XElement entry in listed.Elements("entry"))
            {
                string path = (string)entry.Element("name");
                XElement commit = entry.Element("commit");
                Uri entryUri = new Uri(baseUri + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
                list.Add(new SvnListEventArgs
                {
                    Path = path,
                    Name = path.Substring(path.LastIndexOf('/') + 1),
                    Uri = entryUri,
                    EntryUri = entryUri,
                    Entry = new SvnDirEntry
                    {
                        NodeKind = ParseNodeKind((string)entry.Attribute("kind")),
                        FileSize = (long?)entry.Element("size") ?? 0,
                        Revision = (long)commit.Attribute("revision"),
                        Author = (string)commit.Element("author")
                    }
                });
            }
            return true;
        }

        public bool GetLog(Uri target, SvnLogArgs args, out Collection<SvnLogEventArgs> logItems)
        {
            List<string> command = new List<string> { "log", "--verbose" };
            if (args.Start != null || args.End != null)
            {
                command.Add("--revision");
                command.Add((args.Start ?? SvnRevision.Head).SvnArgument + ":" + (args.End ?? SvnRevision.Head).SvnArgument);
            }
            if (args.StrictNodeHistory)
            {
                command.Add("--stop-on-copy");
            }
            if (args.RetrieveMergedRevisions)
            {
                command.Add("--use-merge-history");
            }
            command.Add(((SvnTarget)target).SvnArgument);

            logItems = new Collection<SvnLogEventArgs>();
            foreach (XElement entry in RunXml(command.ToArray()).Root.Elements("logentry"))
            {
                XElement paths = entry.Element("paths");
                logItems.Add(new SvnLogEventArgs
                {
                    Revision = (long)entry.Attribute("revision"),
                    Author = (string)entry.Element("author"),
                    LogMessage = (string)entry.Element("msg"),
                    Time = ParseDate(entry.Element("date")),
                    ChangedPaths = paths == null ? null : new Collection<SvnChangeItem>(paths.Elements("path").Select(p => new SvnChangeItem
                    {
                        Path = p.Value,
                        RepositoryPath = new Uri(p.Value.TrimStart('/'), UriKind.Relative),
                        Action = ParseChangeAction((string)p.Attribute("action")),
                        NodeKind = ParseNodeKind((string)p.Attribute("kind"))
                    }).ToList())
                });
            }
            return true;
        }

        /// <summary>
        /// Only URL targets work in this stub: from is cast to SvnUriTarget, so a working-copy path
        /// throws InvalidCastException, whereas SharpSvn also accepts path targets here.
        /// </summary>
        public bool GetDiffSummary(SvnTarget from, SvnTarget to, SvnDiffSummaryArgs args, out Collection<SvnDiffSummaryEventArgs> list)
        {
            list = new Collection<SvnDiffSummaryEventArgs>();
            // svn names each path by its full URL under the first target; the path is relative to it
            string fromUri = ((SvnUriTarget)from).Uri.AbsoluteUri.TrimEnd('/');
            foreach (XElement path in RunXml("diff", "--summarize", from.SvnArgument, to.SvnArgument).Root.Element("paths").Elements("path"))
            {
                list.Add(new SvnDiffSummaryEventArgs
                {
                    Path = Uri.UnescapeDataString(path.Value.Substring(fromUri.Length).TrimStart('/')),
                    NodeKind = ParseNodeKind((string)path.Attribute("kind")),
                    DiffKind = ParseDiffKind((string)path.Attribute("item"))
                });
            }
            return true;
        }

        /// <summary>
        /// Lists each revision in which the file changed, oldest first
        /// </summary>
        public bool GetFileVersions(SvnTarget target, SvnFileVersionsArgs args, out Collection<SvnFileVersionEventArgs> list)
        {
            // Each version comes back as an empty item in this stub, so a caller learns only how
            // many versions there are, unlike SharpSvn, which gives each version's revision and
            // content.
            list = new Collection<SvnFileVersionEventArgs>(RunXml("log", "--quiet", "--revision", "1:HEAD", target.SvnArgument).Root.Elements("logentry").Select(entry => new SvnFileVersionEventArgs()).ToList());
            return true;
        }

        public bool Export(SvnTarget from, string toPath, SvnExportArgs args)
        {
            List<string> command = new List<string> { "export", "--quiet" };
            if (args.Overwrite)
            {
                command.Add("--force");
            }
            if (args.IgnoreExternals)
            {
                command.Add("--ignore-externals");
            }
            command.Add(from.SvnArgument);
            command.Add(LocalPath(toPath));
            Run(command.ToArray());
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing is released here, since the stub holds no native resources, unlike SharpSvn's
        /// client, which frees its native Subversion memory on dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #region Running svn

        private XDocument RunXml(params string[] arguments)
        {
            return XDocument.Parse(Run(arguments.Concat(new[] { "--xml" }).ToArray()));
        }

        /// <summary>
        /// Runs svn with the arguments and the credentials, returning what it prints; a failure
        /// becomes the SvnException that its error codes name
        /// </summary>
        private string Run(params string[] arguments)
        {
            List<string> command = new List<string> { "--non-interactive", "--no-auth-cache" };
            if (_configDir != null)
            {
                command.Add("--config-dir");
                command.Add(_configDir);
            }
            NetworkCredential credentials = Authentication.Credentials;
            bool hasPassword = credentials != null && !string.IsNullOrEmpty(credentials.Password);
            if (credentials != null && !string.IsNullOrEmpty(credentials.UserName))
            {
                command.Add("--username");
                command.Add(credentials.UserName);
            }
            if (hasPassword)
            {
                command.Add("--password-from-stdin");
            }
            command.AddRange(arguments);

            ProcessStartInfo startInfo = new ProcessStartInfo("svn", string.Join(" ", command.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process svn = Process.Start(startInfo))
            {
                if (hasPassword)
                {
                    svn.StandardInput.WriteLine(credentials.Password);
                }
                svn.StandardInput.Close();
                var error = svn.StandardError.ReadToEndAsync();
                string output = svn.StandardOutput.ReadToEnd();
                svn.WaitForExit();
                if (svn.ExitCode != 0)
                {
                    throw CreateException(error.Result.Trim());
                }
                return output;
            }
        }

        /// <summary>
        /// Chooses the exception from svn's error codes: a credential failure, a repository or
        /// path that can't be reached or doesn't exist, or any other failure
        /// </summary>
        private static SvnException CreateException(string message)
        {
            List<int> codes = Regex.Matches(message, @"\b[EW](\d{6}):").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            // Not authorized, and the authentication (215xxx) and authorization (220xxx) errors
            if (codes.Any(c => c == 170001 || c / 1000 == 215 || c / 1000 == 220))
            {
                return new SvnAuthorizationException(message);
            }
            // The repository access layers (170xxx, ra_local 180xxx, ra_svn 210xxx, ra_serf
            // 230xxx) and a path not found in the repository (160013)
            if (codes.Any(c => c / 1000 == 170 || c / 1000 == 180 || c / 1000 == 210 || c / 1000 == 230 || c == 160013))
            {
                return new SvnRepositoryIOException(message);
            }
            return new SvnException(message);
        }

        /// <summary>
        /// svn is a native program and sees no mapping of Windows separators in a path
        /// </summary>
        private static string LocalPath(string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        private static DateTime ParseDate(XElement date)
        {
            return date == null ? DateTime.MinValue : DateTime.Parse(date.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        private static string SvnDepthName(SvnDepth depth)
        {
            switch (depth)
            {
                case SvnDepth.Empty: return "empty";
                case SvnDepth.Files: return "files";
                case SvnDepth.Infinity: return "infinity";
                default: return "immediates";
            }
        }

        private static SvnNodeKind ParseNodeKind(string kind)
        {
            switch (kind)
            {
                case "file": return SvnNodeKind.File;
                case "dir": return SvnNodeKind.Directory;
                case "none": return SvnNodeKind.None;
                default: return SvnNodeKind.Unknown;
            }
        }

        private static SvnChangeAction ParseChangeAction(string action)
        {
            switch (action)
            {
                case "A": return SvnChangeAction.Add;
                case "D": return SvnChangeAction.Delete;
                case "M": return SvnChangeAction.Modify;
                case "R": return SvnChangeAction.Replace;
                default: return SvnChangeAction.None;
            }
        }

        private static SvnDiffKind ParseDiffKind(string item)
        {
            switch (item)
            {
                case "added": return SvnDiffKind.Added;
                case "modified": return SvnDiffKind.Modified;
                case "deleted": return SvnDiffKind.Deleted;
                default: return SvnDiffKind.Normal;
            }
        }

        #endregion
    }

    /// <summary>
    /// SharpSvn's own settings; svn run from the command line has no use for them
    /// </summary>
    public class SvnClientConfiguration
    {
        public bool EnableSharpPlink { get; set; }
        public bool LoadSvnMimeTypes { get; set; }
        public bool UseSubversionDiff { get; set; }
    }

    public class SvnException : Exception
    {
        public SvnException(string message) : base(message) { }
    }

    public class SvnAuthorizationException : SvnException
    {
        public SvnAuthorizationException(string message) : base(message) { }
    }

    public class SvnRepositoryIOException : SvnException
    {
        public SvnRepositoryIOException(string message) : base(message) { }
    }
}
