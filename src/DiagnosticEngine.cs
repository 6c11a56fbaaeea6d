/*
 * Builds the diagnostic engine's state and its log-file plumbing, and turns connection records
 * found in log text into user-facing findings. The constructors all funnel into one private
 * constructor, which copies the endpoint list, takes the first TCP endpoint as the main server and
 * clamps the log look-back window. The static helpers list the user and service log files,
 * snapshot their size and timestamps as a baseline, name and classify each file, and scan it for
 * identity lines. AnalyzeConnectionPath parses relay servers and setup times from log text, probes
 * a few relays over TCP and records exactly one connection-path finding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
/// <summary>
/// Produces a single finding at priority 78: unreachable relays take precedence over slow setup,
/// and slow setup takes precedence over the OK result.
/// </summary>
private void AnalyzeConnectionPath(string text)
        {
            ConnectionPathSummary path = ConnectionPathSummary.Parse(text);
            // Text with no connections and no relay servers adds no technical entry and no finding
            // at all.
            if (path.Connections == 0 && path.RelayServers.Count == 0)
            {
                return;
            }
            AddTechnical("مسیر اتصال در لاگ", path.Technical());
            var unreachable = new List<string>();
            var checkedRelays = 0;
            // At most the first four relays are probed, which bounds how many network probes a
            // single analysis can trigger.
            foreach (var relay in path.RelayServers.Take(4))
            {
                string host;
                int port;
                // A relay string that cannot be split into host and port is skipped, is not
                // counted in checkedRelays and can never be reported as unreachable.
                if (!ConnectionPathSummary.TrySplit(relay, out host, out port))
                {
                    continue;
                }
                var endpoint = new ServerEndpoint
                {
                    ServerKind = "سرور واسط",
                    Address = host,
                    Port = port,
                    Protocol = EndpointProtocol.Tcp
                };
                var probe = TestTcpEndpoint(endpoint);
                // A failed probe is retried once, and only the second result is recorded, so one
                // transient failure does not produce a warning.
                if (!probe.Success)
                {
                    probe = TestTcpEndpoint(endpoint);
                }
                checkedRelays++;
                AddTechnical("سرور واسط استفاده\u200Cشده " + relay, probe.Detail);
                if (!probe.Success)
                {
                    unreachable.Add(relay);
                }
            }
            // Stays empty when no connections were parsed, so the messages below then carry only
            // relay information. Otherwise it is a sentence giving the connection count and the
            // median setup time.
            var answerTime = path.Connections == 0
                ? ""
                : FreshRepairPlanner.Persian(path.Connections) + " اتصال در لاگ پیدا شد؛ زمان برقراری معمولاً " + ConnectionPathSummary.Seconds(path.MedianSeconds) + " بود.";
            // Returns after the warning, so slow setup is not also reported when a relay is
            // unreachable.
            if (unreachable.Count > 0)
            {
                Add(DiagnosticLevel.Warning,
                    "دسترسی به سرور واسط اتصال",
                    "سرور واسطی که درسان\u200Cدسک برای اتصال\u200Cها استفاده کرده (" + string.Join("، ", unreachable) + ") از این سیستم در دسترس نیست. " + answerTime,
                    "فایروال، آنتی\u200Cویروس یا شبکهٔ فعلی ممکن است این پورت را بسته باشد. یک اینترنت دیگر (مثلاً هات\u200Cاسپات گوشی) را امتحان کنید: اگر با آن وصل شد، مشکل از شبکهٔ فعلی است و باید پورت بالا باز شود؛ در غیر این صورت به پشتیبانی خبر دهید.",
                    78);
                return;
            }
            // Strictly greater than: a median of exactly 3 seconds still counts as normal, while
            // 3.1 triggers the warning with the slowest time added.
            if (path.Connections > 0 && path.MedianSeconds > SlowSetupSeconds)
            {
                Add(DiagnosticLevel.Warning,
                    "سرعت برقراری اتصال",
                    "برقراری اتصال کند است: " + answerTime + " (کندترین: " + ConnectionPathSummary.Seconds(path.SlowestSeconds) + ")",
                    "اینترنت این سیستم یا طرف مقابل کند یا ناپایدار است. " + MilelixButtonNumbers.Ref(MilelixButtonId.CodecGuide) + " را بزنید تا سرعت اینترنت تا سرور درسان سنجیده شود.",
                    78);
                return;
            }
            // Trim drops the leading space when answerTime is empty. If neither part applies
            // (relays were listed but none parsed, and there were no connections), the message is
            // empty.
            Add(DiagnosticLevel.Ok,
                "مسیر اتصال",
                (answerTime + (checkedRelays > 0 ? " سرور واسط درسان در دسترس است." : "")).Trim(),
                "اتصال\u200Cهای درسان\u200Cدسک از سرور واسط درسان برقرار می\u200Cشوند و این مسیر سالم است.",
                78);
        }
        /// <summary>
        /// Threshold in seconds that the median connection setup time is compared against.
        /// </summary>
        internal const double SlowSetupSeconds = 3;
        public const string MinimumMilelixDeskVersionText = "10.8.5";
        public const string WindowsX64InstallerUrl = "https://downloads.example/download/dorsandesk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi";
        public const string WindowsX86InstallerUrl = "https://downloads.example/download/dorsandesk-windows-x86.msi?os=windows&arch=x86&ext=msi";
        public const string ServiceGuideUrl = "";
        internal const string PortableTitle = "درسان\u200Cدسک بدون سرویس ویندوز";
        public const string CurrentVersion = "3.6.9";
        internal const string ReachEvidenceFile = "server-reach.txt";
        internal const string BrokenInstallStage = "نصب ناقص درسان\u200Cدسک";
        internal const string ProtectedPlayerStage = "تصویر سیاه در پخش\u200Cکنندهٔ محافظت\u200Cشده";
        internal const string IncomingRowPrefix = "محدودیت اتصال ورودی: ";
        private DiagnosticRun run;
        private Action<int, string, DiagnosticResult> progress;
        /// <summary>
        /// These start as null and stay null until something assigns them, so null means not yet
        /// determined rather than false.
        /// </summary>
        internal bool? ServiceRunningNow = null;
        internal bool? ServiceInstalledNow = null;

        /// <summary>
        /// ThreadStatic gives each thread its own copy, starting at 0, so threads never see each
        /// other's value.
        /// </summary>
        [ThreadStatic]
        private static int currentSection;
        private int addCounter;
        /// <summary>
        /// Both are taken from the first TCP entry of the endpoint list in the private constructor.
        /// </summary>
        private readonly string serverAddress;
        private readonly int serverPort;
        private readonly List<ServerEndpoint> serverEndpoints;
        private readonly int timeoutMs;
        /// <summary>
        /// Always within 1 to 90 days after construction.
        /// </summary>
        private readonly int logLookbackDays;
        private readonly LogScanBaseline freshLogBaseline;
        private readonly string overrideReportsRoot;
        private readonly string overrideLogFolder;
        /// <summary>
        /// Looks back over one day of logs and captures no fresh-log baseline.
        /// </summary>
        public DiagnosticEngine() : this(1)
        {
        }

        public DiagnosticEngine(int selectedLogLookbackDays)
            : this(selectedLogLookbackDays, null)
        {
        }

        /// <summary>
        /// Uses the endpoints from the current network settings snapshot with a 3500 ms timeout and
        /// no folder overrides.
        /// </summary>
        public DiagnosticEngine(int selectedLogLookbackDays, LogScanBaseline selectedFreshLogBaseline)
            : this(MilelixNetworkSettings.Snapshot().Endpoints, 3500, null, null, selectedLogLookbackDays,
                selectedFreshLogBaseline)
        {
        }

        /// <summary>
        /// Wraps a single TCP endpoint so that probes and log scans can be aimed at a given server
        /// and at given folders, with a one-day look-back and no baseline.
        /// </summary>
        internal DiagnosticEngine(string address, int port, int timeout, string reportsRoot, string logFolder)
            : this(new List<ServerEndpoint>
            {
                new ServerEndpoint
                {
                    ServerKind = "سرور آزمایشی",
                    Address = address,
                    Port = port,
                    Protocol = EndpointProtocol.Tcp
                }
            }, timeout, reportsRoot, logFolder, 1, null)
        {
        }

        /// <summary>
        /// Same as the overload above, but carries a fresh-log baseline that is copied by the
        /// private constructor.
        /// </summary>
        internal DiagnosticEngine(string address, int port, int timeout, string reportsRoot, string logFolder, LogScanBaseline selectedFreshLogBaseline)
            : this(new List<ServerEndpoint>
            {
                new ServerEndpoint
                {
                    ServerKind = "سرور آزمایشی",
                    Address = address,
                    Port = port,
                    Protocol = EndpointProtocol.Tcp
                }
            }, timeout, reportsRoot, logFolder, 1, selectedFreshLogBaseline)
        {
        }

        private readonly object resultsLock = new object();
        /// <summary>
        /// Throws ArgumentException for a null or empty list. If no endpoint is TCP, the First call
        /// throws InvalidOperationException.
        /// </summary>
        private DiagnosticEngine(List<ServerEndpoint> endpoints, int timeout, string reportsRoot, string logFolder,
            int selectedLogLookbackDays, LogScanBaseline selectedFreshLogBaseline)
        {
            if (endpoints == null || endpoints.Count == 0)
            {
                throw new ArgumentException("At least one endpoint is required.", "endpoints");
            }
            // Each endpoint is copied, so later changes to the caller's list or objects do not
            // reach this engine.
            serverEndpoints = endpoints.Select(endpoint => endpoint.Copy()).ToList();
            var tcp = serverEndpoints.First(endpoint => endpoint.Protocol == EndpointProtocol.Tcp);
            serverAddress = tcp.Address;
            serverPort = tcp.Port;
            timeoutMs = timeout;
            // Example: 0 becomes 1 and 365 becomes 90.
            logLookbackDays = Math.Max(1, Math.Min(90, selectedLogLookbackDays));
            freshLogBaseline = selectedFreshLogBaseline == null ? null : selectedFreshLogBaseline.Copy();
            overrideReportsRoot = reportsRoot;
            overrideLogFolder = logFolder;
        }

        /// <summary>
        /// Four hosts yield 17 entries in all (4, 3, 7 and 3). Each host's TCP ports come before
        /// its UDP ports, so the first entry is the first host's first TCP port, which is the one
        /// the private constructor would pick as the main server.
        /// </summary>
        internal static List<ServerEndpoint> CreateDefaultEndpoints()
        {
            var result = new List<ServerEndpoint>();
            AddEndpointSet(result, "سرور عادی", "203.0.113.10",
                new[] { 12116, 21116 }, new[] { 12116, 21116 });
            AddEndpointSet(result, "سرور عادی", "203.0.113.11",
                new[] { 21116, 21117 }, new[] { 21116 });
            AddEndpointSet(result, "سرور عادی", "203.0.113.12",
                new[] { 21116, 22116, 32116, 21117 }, new[] { 21116, 22116, 32116 });
            AddEndpointSet(result, "سرور حرفه\u200Cای", "203.0.113.13",
                new[] { 21116, 21117 }, new[] { 21116 });
            return result;
        }

        /// <summary>
        /// Appends in order: all TCP entries for the host, then all UDP entries.
        /// </summary>
        private static void AddEndpointSet(List<ServerEndpoint> endpoints,
            string serverKind, string address, IEnumerable<int> tcpPorts, IEnumerable<int> udpPorts)
        {
            foreach (var port in tcpPorts)
            {
                endpoints.Add(new ServerEndpoint
                {
                    ServerKind = serverKind,
                    Address = MilelixNetworkSettings.Address(address),
                    Port = port,
                    Protocol = EndpointProtocol.Tcp
                });
            }
            foreach (var port in udpPorts)
            {
                endpoints.Add(new ServerEndpoint
                {
                    ServerKind = serverKind,
                    Address = MilelixNetworkSettings.Address(address),
                    Port = port,
                    Protocol = EndpointProtocol.Udp
                });
            }
        }
        internal List<TechnicalEntry> MaintenanceNotes { get; set; }
        internal static List<string> RepairsBeforeScan;

        /// <summary>
        /// The user folder is under roaming AppData. AllLogFiles adds the service log folders to
        /// it.
        /// </summary>
        internal static LogScanBaseline CaptureCurrentLogBaseline()
        {
            var userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
            return CaptureLogBaseline(userFolder);
        }

        /// <summary>
        /// Keys each file by full path and records its length, creation time and last-write time,
        /// so a later scan can tell which files changed. CapturedAt is set before enumeration, and
        /// a file that fails is simply left out.
        /// </summary>
        private static LogScanBaseline CaptureLogBaseline(string logFolder)
        {
            var result = new LogScanBaseline { CapturedAt = DateTime.Now };
            try
            {
                foreach (var file in AllLogFiles(logFolder))
                {
                    try
                    {
                        result.Files[file.FullName] = new LogFileBaseline
                        {
                            Length = file.Length,
                            CreationTime = file.CreationTime,
                            LastWriteTime = file.LastWriteTime
                        };
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return result;
        }
/// <summary>
/// Searches recursively through the user folder first, then the service folders. It excludes crash
/// records, files that vanished (LiveInfo returns null) and empty files. A folder that is missing
/// or throws is skipped, and the rest are still scanned.
/// </summary>
internal static List<FileInfo> AllLogFiles(string userFolder)
        {
            var files = new List<FileInfo>();
            foreach (var folder in new[] { userFolder }.Concat(ServiceLogFolders()))
            {
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }
                    files.AddRange(new DirectoryInfo(folder)
                        .GetFiles("*", SearchOption.AllDirectories)
                        .Where(file => !MilelixCrashRecords.IsRecord(file))
                        .Select(LiveInfo)
                        .Where(file => file != null && file.Length > 0));
                }
                catch (Exception)
                {
                }
            }
            return files;
        }
/// <summary>
/// Refresh reloads the cached metadata so that Exists and Length reflect the disk now. Returns null
/// if the file is gone or the refresh throws.
/// </summary>
internal static FileInfo LiveInfo(FileInfo file)
        {
            try
            {
                file.Refresh();
                return file.Exists ? file : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
/// <summary>
/// Flattens the path relative to the first matching root, split on the platform's separator, into
/// one name. For example, sub\a.log (sub/a.log off Windows) under the user folder becomes
/// "sub-a.log", and the same path under a service folder becomes "service-sub-a.log". A file
/// outside every root keeps its bare name.
/// </summary>
internal static string LogOutputName(string userFolder, FileInfo log)
        {
            var full = log.FullName;
            var roots = new[] { userFolder }.Concat(ServiceLogFolders());
            foreach (var root in roots)
            {
                var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar);
                if (!full.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var relative = full.Substring(trimmedRoot.Length + 1);
                var prefix = root == userFolder ? "" : "service-";
                return prefix + relative.Replace(Path.DirectorySeparatorChar, '-');
            }
            return log.Name;
        }
/// <summary>
/// The first root that matches sets the relative display name used for classification, and whether
/// the file is a service log.
/// </summary>
internal static LogCandidate Candidate(string userFolder, FileInfo log, bool inWindow, bool lookForIdentity)
        {
            var full = log.FullName;
            var displayName = log.Name;
            var isService = false;
            foreach (var root in new[] { userFolder }.Concat(ServiceLogFolders()))
            {
                var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar);
                if (!full.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                displayName = full.Substring(trimmedRoot.Length + 1);
                isService = root != userFolder;
                break;
            }
            var candidate = new LogCandidate
            {
                File = log,
                Name = full,
                Kind = MilelixLogSelection.KindOf(displayName, isService),
                Written = log.LastWriteTime,
                Length = log.Length,
                InWindow = inWindow
            };
            // Identity scanning is done only on request, only for service or UI kinds, and only
            // for files up to 20 MiB (20,971,520 bytes). Otherwise Identity keeps its default.
            if (lookForIdentity && (MilelixLogSelection.IsServiceKind(candidate.Kind) || candidate.Kind == LogKind.Ui)
                && log.Length <= 20 * 1048576L)
            {
                candidate.Identity = MentionsIdentity(full);
            }
            return candidate;
        }

        /// <summary>
        /// Returns true at the first line containing either marker. Any open or read error yields
        /// false.
        /// </summary>
        internal static bool MentionsIdentity(string path)
        {
            try
            {
                // The ReadWrite and Delete sharing lets the file be opened while another process
                // still has it open for writing or deletion.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, false), false))
                {
                    string textLine;
                    while ((textLine = reader.ReadLine()) != null)
                    {
                        if (textLine.IndexOf("Generated id ", StringComparison.Ordinal) >= 0
                            || textLine.IndexOf("Generated new keypair", StringComparison.Ordinal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Matches the folder that CaptureCurrentLogBaseline uses, unless a non-blank override was
        /// given to the constructor.
        /// </summary>
        private string ResolveLogFolder()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
            {
                return overrideLogFolder;
            }
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(roaming, "MilelixDesk", "log");
        }
    }

}
