/*
 * Log collection: the baseline of the client's log files, the candidates and the byte ranges that
 * TestLogs reads, and the rules that pick which files are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class LogScanBaseline
    {
        public DateTime CapturedAt;
        public readonly Dictionary<string, LogFileBaseline> Files = new Dictionary<string, LogFileBaseline>(StringComparer.OrdinalIgnoreCase);

        public LogScanBaseline Copy()
        {
            throw new NotImplementedException();
        }
    }

    internal sealed class LogFileBaseline
    {
        public long Length;
        public DateTime CreationTime;
        public DateTime LastWriteTime;
    }

    internal enum LogKind
    {
        Ui,
        Service,
        OtherUser
    }

    internal sealed class LogCandidate
    {
        public FileInfo File;
        public string Name;
        public LogKind Kind;
        public DateTime Written;
        public long Length;
        public bool InWindow;
        public bool Identity;
        public string Reason;
    }

    internal sealed class LogWorkItem
    {
        public FileInfo File;
        public long StartOffset;
        public long EndOffset;
        public long AvailableBytes;
    }

    internal sealed class LogRule
    {
        public string Code;
        public Regex Pattern;
        public Regex Exclude;
        public bool ErrorLevelOnly;
        public TimeSpan IgnoreAfterStart;
        public string Title;
        public string Finding;
        public string Solution;
        public DiagnosticActionKind ActionKind;
        public string ActionLabel;
    }

    internal static class MilelixLogSelection
    {
        internal static LogKind KindOf(string relativeName, bool isService)
        {
            throw new NotImplementedException();
        }

        internal static bool IsServiceKind(LogKind kind)
        {
            throw new NotImplementedException();
        }

        internal static List<LogCandidate> Select(List<LogCandidate> candidates, bool fresh, int max, out int duplicates)
        {
            throw new NotImplementedException();
        }

        internal static List<LogCandidate> Cap(List<LogCandidate> candidates, int max, out int budget)
        {
            throw new NotImplementedException();
        }

        internal static bool IsSideFile(LogCandidate candidate)
        {
            throw new NotImplementedException();
        }

        internal static int AnalysisBytes(LogKind kind, bool fresh)
        {
            throw new NotImplementedException();
        }
    }

    internal static class MilelixCrashRecords
    {
        internal static bool IsRecord(FileInfo file)
        {
            throw new NotImplementedException();
        }
    }

    internal static class MilelixDataFiles
    {
        internal static bool Inside(string path, string folder)
        {
            throw new NotImplementedException();
        }
    }
}
