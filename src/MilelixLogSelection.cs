/*
 * Log collection: the baseline of the client's log files, the candidates and the byte ranges that
 * TestLogs reads, and the rules that pick which files are read.
 *
 * Folder layout read (relative to a log root, MilelixDesk\log of the user or of a service profile):
 * the client writes one folder per process kind, named after the option the process was started
 * with, and the window's own files lie at the root (or in a folder named after the program):
 *   <root>\*.log, dorsandesk\*, milelixdesk\*   the window (Ui)
 *   server\*, service\*                         the background server of this user (Server)
 *   anything under a service profile's root     the Windows service (Service)
 *   cm\*                                        the connection manager window (ConnectionManager)
 *   tray\*                                      the tray icon (Tray)
 *   install*\*, uninstall*\*                    setup runs (Install)
 *   *hwcodec*\*                                 the codec check, which runs again and again (CodecCheck)
 *   any other folder of the user                another process kind (OtherUser)
 * Crash dumps (*.dmp, *.mdmp, *.hdmp) and crash*.* records lie beside the logs and are not logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class LogScanBaseline
    {
        public DateTime CapturedAt;
        public readonly Dictionary<string, LogFileBaseline> Files = new Dictionary<string, LogFileBaseline>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A deep copy, so the window's baseline is not changed by the engine that reads it.
        /// </summary>
        public LogScanBaseline Copy()
        {
            var copy = new LogScanBaseline { CapturedAt = CapturedAt };
            foreach (KeyValuePair<string, LogFileBaseline> file in Files)
            {
                copy.Files[file.Key] = new LogFileBaseline
                {
                    Length = file.Value.Length,
                    CreationTime = file.Value.CreationTime,
                    LastWriteTime = file.Value.LastWriteTime
                };
            }
            return copy;
        }
    }

    internal sealed class LogFileBaseline
    {
        public long Length;
        public DateTime CreationTime;
        public DateTime LastWriteTime;
    }

    /// <summary>
    /// Which process of the client wrote a log file, read from the folder it lies in.
    /// </summary>
    internal enum LogKind
    {
        Ui,
        Server,
        Service,
        ConnectionManager,
        Tray,
        Install,
        CodecCheck,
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
        /// <summary>
        /// The kind of a file from its path relative to its log root (see the header); isService
        /// says the root is a service profile's.
        /// </summary>
        internal static LogKind KindOf(string relativeName, bool isService)
        {
            string[] parts = (relativeName ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string folder = parts.Length > 1 ? parts[0].ToLowerInvariant() : "";
            if (folder == "cm") return LogKind.ConnectionManager;
            if (folder == "tray") return LogKind.Tray;
            if (folder.StartsWith("install", StringComparison.Ordinal) || folder.StartsWith("uninstall", StringComparison.Ordinal)) return LogKind.Install;
            if (folder.Contains("hwcodec")) return LogKind.CodecCheck;
            // Whatever else the service writes in its own profile is the service's.
            if (isService) return LogKind.Service;
            if (folder == "" || folder == "dorsandesk" || folder == "milelixdesk") return LogKind.Ui;
            if (folder == "server" || folder == "service") return LogKind.Server;
            return LogKind.OtherUser;
        }

        /// <summary>
        /// The kinds written by the background side of the client: the service and the server.
        /// </summary>
        internal static bool IsServiceKind(LogKind kind)
        {
            return kind == LogKind.Service || kind == LogKind.Server;
        }

        /// <summary>
        /// Picks the files to read, newest first, at most max: in fresh mode every candidate (all
        /// lie in the window); otherwise those in the window and, outside it, those that record
        /// the client's identity being made. Each gets its Reason. The codec check writes a new
        /// file on each run with the same content, so only its newest file is kept and the rest are
        /// counted in duplicates.
        /// </summary>
        internal static List<LogCandidate> Select(List<LogCandidate> candidates, bool fresh, int max, out int duplicates)
        {
            duplicates = 0;
            bool codecKept = false;
            var picked = new List<LogCandidate>();
            foreach (LogCandidate candidate in candidates.OrderByDescending(c => c.Written))
            {
                string reason = fresh ? "after-cleanup" : candidate.InWindow ? "in-window" : candidate.Identity ? "identity" : null;
                if (reason == null) continue;
                if (candidate.Kind == LogKind.CodecCheck)
                {
                    if (codecKept)
                    {
                        duplicates++;
                        continue;
                    }
                    codecKept = true;
                }
                candidate.Reason = reason;
                picked.Add(candidate);
            }
            return picked.Take(max).ToList();
        }

        /// <summary>
        /// The newest max candidates, newest first, so the analysis budget goes to recent files;
        /// budget is how many there were before the cap.
        /// </summary>
        internal static List<LogCandidate> Cap(List<LogCandidate> candidates, int max, out int budget)
        {
            budget = candidates.Count;
            return candidates.OrderByDescending(c => c.Written).Take(max).ToList();
        }

        /// <summary>
        /// The small logs of the helper processes that the client starts with an option (connection
        /// manager, tray, setup, codec check), beside the window's and the service's own.
        /// </summary>
        internal static bool IsSideFile(LogCandidate candidate)
        {
            return candidate.Kind == LogKind.ConnectionManager || candidate.Kind == LogKind.Tray
                || candidate.Kind == LogKind.Install || candidate.Kind == LogKind.CodecCheck;
        }

        /// <summary>
        /// How many bytes of a file's tail are analysed: the service, server and window logs hold
        /// the connection story and get the most; in fresh mode the new part is read more fully.
        /// </summary>
        internal static int AnalysisBytes(LogKind kind, bool fresh)
        {
            int bytes = IsServiceKind(kind) || kind == LogKind.Ui ? 4 * 1024 * 1024
                : kind == LogKind.Install || kind == LogKind.CodecCheck ? 256 * 1024 : 1024 * 1024;
            return fresh ? bytes * 2 : bytes;
        }
    }

    internal static class MilelixCrashRecords
    {
        /// <summary>
        /// A crash dump or crash record lying in a log folder: not a log, so neither read nor copied.
        /// </summary>
        internal static bool IsRecord(FileInfo file)
        {
            string extension = file.Extension.ToLowerInvariant();
            return extension == ".dmp" || extension == ".mdmp" || extension == ".hdmp"
                || file.Name.StartsWith("crash", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class MilelixDataFiles
    {
        /// <summary>
        /// The path lies under the folder (at any depth); a path that cannot be resolved does not.
        /// </summary>
        internal static bool Inside(string path, string folder)
        {
            try
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
