// Stand-in for the SharpSvn library: the targets, revisions, arguments, results and kinds that the
// plug-in uses, as the svn command line program takes and prints them.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SharpSvn
{
    /// <summary>
    /// What a command works on
    /// </summary>
    public abstract class SvnTarget
    {
        public abstract string FileName { get; }

        /// <summary>
        /// The target as svn takes it on its command line
        /// </summary>
        internal abstract string SvnArgument { get; }

        public static implicit operator SvnTarget(Uri uri)
        {
            return new SvnUriTarget(uri);
        }
    }

    /// <summary>
    /// A repository URL at a peg revision
    /// </summary>
    public class SvnUriTarget : SvnTarget
    {
        public SvnUriTarget(Uri uri) : this(uri, SvnRevision.Head) { }

        public SvnUriTarget(Uri uri, SvnRevision revision)
        {
            Uri = uri;
            Revision = revision;
        }

        public SvnUriTarget(string uri) : this(new Uri(uri)) { }

        public SvnUriTarget(string uri, SvnRevision revision) : this(new Uri(uri), revision) { }

        public Uri Uri { get; }

        public SvnRevision Revision { get; }

        public override string FileName
        {
            get { return Uri.UnescapeDataString(Uri.AbsolutePath.TrimEnd('/').Split('/').Last()); }
        }

        internal override string SvnArgument
        {
            get { return Uri.AbsoluteUri + "@" + Revision.SvnArgument; }
        }
    }

    /// <summary>
    /// Only three revision kinds exist in this stub; SharpSvn also has others, such as Base,
    /// Working and Previous.
    /// </summary>
    public enum SvnRevisionType
    {
        Number,
        Time,
        Head
    }

    /// <summary>
    /// A revision by number, by date or the head
    /// </summary>
    public class SvnRevision
    {
        private readonly SvnRevisionType _type;
        private readonly long _number;
        private readonly DateTime _time;

        public static readonly SvnRevision Head = new SvnRevision(SvnRevisionType.Head);

        public SvnRevision(SvnRevisionType type)
        {
            _type = type;
        }

        public SvnRevision(long number)
        {
            _type = SvnRevisionType.Number;
            _number = number;
        }

        public SvnRevision(DateTime time)
        {
            _type = SvnRevisionType.Time;
            _time = time.ToUniversalTime();
        }

        public static implicit operator SvnRevision(long number)
        {
            return new SvnRevision(number);
        }

        /// <summary>
        /// The revision as svn takes it: a number, HEAD or a date in braces
        /// </summary>
        internal string SvnArgument
        {
            get
            {
                switch (_type)
                {
                    case SvnRevisionType.Number: return _number.ToString(CultureInfo.InvariantCulture);
                    case SvnRevisionType.Time: return "{" + _time.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture) + "}";
                    default: return "HEAD";
                }
            }
        }
    }

    public class SvnRevisionRange
    {
        public SvnRevisionRange(SvnRevision start, SvnRevision end)
        {
            StartRevision = start;
            EndRevision = end;
        }

        public SvnRevisionRange(long start, long end) : this(new SvnRevision(start), new SvnRevision(end)) { }

        public SvnRevision StartRevision { get; }

        public SvnRevision EndRevision { get; }
    }

    public enum SvnDepth
    {
        Empty,
        Files,
        Children,
        Infinity
    }

    /// <summary>
    /// The fields that a listing fills in; svn's XML listing always holds them all
    /// </summary>
    [Flags]
    public enum SvnDirEntryItems
    {
        None = 0,
        Kind = 1,
        Size = 2,
        HasProperties = 4,
        Revision = 8,
        TimeUpdated = 16,
        LastAuthor = 32
    }

    public enum SvnNodeKind
    {
        None,
        File,
        Directory,
        Unknown
    }

    public enum SvnChangeAction
    {
        None,
        Add,
        Delete,
        Modify,
        Replace
    }

    public enum SvnDiffKind
    {
        Normal,
        Added,
        Modified,
        Deleted
    }

    /// <summary>
    /// Has no options in this stub, unlike SharpSvn's, which has settings such as depth and
    /// revision.
    /// </summary>
    public class SvnInfoArgs
    {
    }

    public class SvnListArgs
    {
        public SvnDepth Depth { get; set; } = SvnDepth.Children;

        public SvnDirEntryItems RetrieveEntries { get; set; }
    }

    /// <summary>
    /// A log over a range of revisions, by default from the head back
    /// </summary>
    public class SvnLogArgs
    {
        public SvnLogArgs() { }

        public SvnLogArgs(SvnRevisionRange range)
        {
            Range = range;
        }

        public SvnRevision Start { get; set; }

        public SvnRevision End { get; set; }

        public SvnRevisionRange Range
        {
            get { return new SvnRevisionRange(Start, End); }
            set
            {
                Start = value.StartRevision;
                End = value.EndRevision;
            }
        }

        public bool StrictNodeHistory { get; set; }

        public bool RetrieveMergedRevisions { get; set; }
    }

    public class SvnDiffSummaryArgs
    {
    }

    public class SvnFileVersionsArgs
    {
    }

    public class SvnExportArgs
    {
        public bool Overwrite { get; set; }

        public bool IgnoreExternals { get; set; }
    }

    public class SvnCheckOutArgs
    {
        public SvnRevision Revision { get; set; }
    }

    public class SvnCancelEventArgs : EventArgs
    {
    }

    public class SvnInfoEventArgs : SvnCancelEventArgs
    {
        public string Path { get; internal set; }
        public Uri Uri { get; internal set; }
        public long RepositorySize { get; internal set; }
        public long LastChangeRevision { get; internal set; }
        public string LastChangeAuthor { get; internal set; }
        public DateTime LastChangeTime { get; internal set; }
    }

    public class SvnListEventArgs : SvnCancelEventArgs
    {
        public string Path { get; internal set; }
        public string Name { get; internal set; }
        public Uri Uri { get; internal set; }
        public Uri EntryUri { get; internal set; }
        public SvnDirEntry Entry { get; internal set; }
    }

    public class SvnDirEntry
    {
        public SvnNodeKind NodeKind { get; internal set; }
        public long FileSize { get; internal set; }
        public long Revision { get; internal set; }
        public string Author { get; internal set; }
    }

    public class SvnLoggingEventArgs : SvnCancelEventArgs
    {
        public long Revision { get; internal set; }
        public string Author { get; internal set; }
        public string LogMessage { get; internal set; }
        public DateTime Time { get; internal set; }
        public Collection<SvnChangeItem> ChangedPaths { get; internal set; }
    }

    public class SvnLogEventArgs : SvnLoggingEventArgs
    {
    }

    public class SvnChangeItem
    {
        public string Path { get; internal set; }
        public Uri RepositoryPath { get; internal set; }
        public SvnChangeAction Action { get; internal set; }
        public SvnNodeKind NodeKind { get; internal set; }
    }

    public class SvnDiffSummaryEventArgs : SvnCancelEventArgs
    {
        public string Path { get; internal set; }
        public SvnNodeKind NodeKind { get; internal set; }
        public SvnDiffKind DiffKind { get; internal set; }
    }

    /// <summary>
    /// Has no members in this stub, unlike SharpSvn's, which carries each version's revision,
    /// author, time and content.
    /// </summary>
    public class SvnFileVersionEventArgs : SvnCancelEventArgs
    {
    }
}
