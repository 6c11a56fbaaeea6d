/*
 * Reads this machine's live state and turns it into findings, each given a level, title, detail,
 * Persian advice and an impact weight through Add, with raw evidence logged through AddTechnical.
 * TestSystemEvents walks the Windows System log newest-first, keeps the records MilelixScanFacts
 * judges relevant, and lets that class word the verdict. TestDnsNames lists each active adapter's
 * DNS servers, then resolves every name in MilelixScanFacts.DnsNames in parallel.
 * TestPortableLeftover looks for a dorsandesk.exe under local application data that is not an
 * installed copy. All three return at once when overrideLogFolder is set, so only log-folder
 * checks run against a supplied folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        // ------------- Windows power/stability events -------------
        // Why the service "keeps stopping" on clinic machines is almost never Milelix itself:
        //   6008 = the previous shutdown was unexpected (power loss; with 41, a hard reset)
        //   41   = Kernel-Power: rebooted without a clean shutdown
        //   1074 = a shutdown was initiated AND by whom (user, apps, or updater)
        //   1076 = the reason for an unexpected shutdown was recorded later
        //   'Service Control Manager' 7031/7034 = MilelixDeskService crashed/terminated
        // With those in hand we can tell "they pulled the plug" apart from "our service is unstable".
        //
        // The read is expensive on a busy computer: the System log of a clinic machine holds tens of
        // thousands of entries. Thirty thousand entries from the newest inward reaches anything that
        // happened today, and the time check stops the walk the instant an entry leaves the lookback window.
        private void TestSystemEvents()
        {
            // The event log is read only on a Windows path layout and only when the live machine
            // is the subject; a supplied log folder says nothing about this computer's own events.
            if (Path.DirectorySeparatorChar != '\\' || !string.IsNullOrWhiteSpace(overrideLogFolder))
            {
                return;
            }

            var found = new List<SystemEventRecord>();
            try
            {
                // The lookback never drops below one day, so a logLookbackDays of zero or a
                // negative value still reaches back 24 hours.
                var earliest = DateTime.Now.AddDays(-Math.Max(1, logLookbackDays));
                using (var log = new EventLog("System"))
                {
                    var seen = 0;
                    // The walk runs from the newest entry backwards and visits at most 30000
                    // entries, whatever their age.
                    for (var index = log.Entries.Count - 1; index >= 0 && seen < 30000; index--, seen++)
                    {
                        EventLogEntry entry = log.Entries[index];
                        // Entries are stored oldest first, so the first one older than the window
                        // means every remaining entry is older too.
                        if (entry.TimeGenerated < earliest)
                        {
                            break;
                        }

                        // The low 16 bits of InstanceId carry the event ID shown in Event Viewer;
                        // the high bits hold severity and qualifier flags, which would make a
                        // direct comparison with 41 or 6008 fail.
                        var id = (int)(entry.InstanceId & 0xFFFF);
                        if (!MilelixScanFacts.SystemEventIds.Contains(id))
                        {
                            continue;
                        }

                        var message = "";
                        // Reading Message can throw when the source's message text cannot be
                        // loaded; the record is then kept with an empty message.
                        try { message = entry.Message ?? ""; } catch { }
                        var record = new SystemEventRecord
                        {
                            Time = entry.TimeGenerated,
                            EventId = id,
                            Source = entry.Source ?? "",
                            Message = message
                        };
                        if (MilelixScanFacts.Relevant(record))
                        {
                            found.Add(record);
                            // Only the first 200 characters are kept, and runs of whitespace, line
                            // breaks included, become one space, so each event fits on a single
                            // technical line.
                            AddTechnical("رویداد سیستم " + id, record.Time.ToString("o") + "; " + record.Source + "; "
                                + Regex.Replace(message.Length > 200 ? message.Substring(0, 200) : message, @"\s+", " "));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure partway through still leaves the records gathered so far in found, and
                // they are described below as usual.
                AddTechnical("خواندن رویدادهای سیستم کامل نشد", exception.GetBaseException().Message);
            }

            bool unexpected;
            // A null detail means nothing worth reporting, so no finding is added; unexpected
            // picks between Warning and Info and between the two advice texts.
            string detail = MilelixScanFacts.DescribeSystemEvents(found, out unexpected);
            if (detail == null)
            {
                return;
            }

            Add(
                unexpected ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                "خاموشی و توقف‌های ثبت‌شده در ویندوز",
                detail,
                unexpected
                    ? "سرویس درسان‌دسک ناگهانی متوقف شده است؛ ویندوز آن را دوباره اجرا می‌کند. اگر تکرار شد، بستهٔ گزارش را برای پشتیبانی بفرستید."
                    : "این رویدادها قطع‌شدن‌های هم‌زمان را توضیح می‌دهند؛ اقدامی لازم نیست مگر خاموشی ناگهانی تکرار شود (برق یا سخت‌افزار).",
                impact: 83);
        }

        // ------------- DNS -------------
        // Windows' own resolver (Dns.GetHostAddresses), not UDP probes: if the machine's DNS is down
        // every consumer application fails the same way, which is exactly the situation we want to
        // name in plain words.
        private void TestDnsNames()
        {
            // Adapter DNS settings and live lookups describe the running machine, not a supplied
            // log folder.
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
            {
                return;
            }

            var servers = new List<string>();
            try
            {
                // An adapter that never finished negotiating its link still lists a DNS server it
                // remembered from before, and each silent one costs a full lookup timeout.
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces().Where(
                    c => c.OperationalStatus == OperationalStatus.Up
                        && c.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && c.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    // Starts empty so an adapter whose properties cannot be read is logged as
                    // "(none)" and adds no servers.
                    string[] dns = new string[0];
                    try
                    {
                        dns = network.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToArray();
                    }
                    catch { }
                    AddTechnical("DNS کارت " + network.Name, dns.Length == 0 ? "(none)" : string.Join(", ", dns));
                    // Servers are gathered across all adapters; a server shared by several
                    // adapters is de-duplicated only in the summary text.
                    servers.AddRange(dns);
                }
            }
            catch (Exception exception)
            {
                AddTechnical("خواندن DNS کارت‌ها کامل نشد", exception.GetBaseException().Message);
            }

            // Each lookup is independent and each can cost its full timeout, so they run together.
            List<KeyValuePair<string, string>> lookups = MilelixScanFacts.DnsNames.AsParallel().AsOrdered()
                .Select(host => new KeyValuePair<string, string>(host,
                    MilelixScanFacts.Resolve(host, 4000, Dns.GetHostAddresses)))
                .ToList();
            foreach (KeyValuePair<string, string> pair in lookups)
            {
                AddTechnical("تبدیل نام " + pair.Key, pair.Value);
            }

            // Distinct lists a server once even when two adapters both point at it.
            string serversText = servers.Count == 0 ? "سرور DNS پیدا نشد" : "سرورهای DNS: " + string.Join("، ", servers.Distinct().ToArray());
            string result = string.Join("؛ ", lookups.Select(a => a.Key + " ← " + a.Value).ToArray());
            // A single name that fails to resolve is enough for Warning; an empty DnsNames list
            // counts as all resolved and yields Ok.
            bool resolves = lookups.All(a => MilelixScanFacts.Resolved(a.Value));

            Add(
                resolves ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
                "تبدیل نام سرورهای درسان (DNS)",
                serversText + ". " + result + ".",
                resolves
                    ? "تبدیل نام کار می‌کند؛ اقدامی لازم نیست."
                    : "تبدیل نام نشانی‌های درسان در " + 4 + " ثانیه انجام نشد؛ اینترنت، DNS کارت شبکه یا فیلترشکن را بررسی کنید.",
                impact: 30,
                actionKind: resolves ? DiagnosticActionKind.None : DiagnosticActionKind.RepairNetworking,
                actionLabel: resolves ? null : "بررسی و اصلاح DNS");
        }

        // ------------- portable leftover -------------
        private void TestPortableLeftover()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
            {
                return;
            }

            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string milelixDesk = Path.Combine(localAppData, "dorsandesk");
                string program = Path.Combine(milelixDesk, "dorsandesk.exe");
                bool hasProgram = File.Exists(program);
                // The verdict rests on the folder, whether the executable exists, and the folders
                // of installed programs; only a true result goes on to a finding.
                bool leftover = MilelixScanFacts.IsPortableLeftover(milelixDesk, hasProgram, InstalledProgramFolders());
                if (!leftover)
                {
                    return;
                }

                string version = "";
                // A version that cannot be read stays empty, and the parenthesised version is then
                // left out of the user text.
                try { version = FileVersionInfo.GetVersionInfo(program).FileVersion ?? ""; } catch { }
                AddTechnical("نسخهٔ قابل‌حمل باقی‌مانده", SafePath(program) + "; Version=" + version + "; Modified=" + File.GetLastWriteTime(program).ToString("o"));
                Add(
                    DiagnosticLevel.Info,
                    "نسخهٔ قابل‌حمل باقی‌مانده",
                    "یک نسخهٔ قابل‌حمل درسان‌دسک" + (version.Length > 0 ? " (" + version + ")" : "") + " در " + SafePath(milelixDesk) + " مانده است.",
                    "اگر از نسخهٔ نصب‌شده استفاده می‌کنید، نسخهٔ قابل‌حمل را اجرا نکنید و می‌توانید این پوشه را حذف کنید؛ اجرای هر دو کنار هم ممکن است کلید و تنظیمات را جابه‌جا کند.",
                    impact: 12);
            }
            catch (Exception exception)
            {
                AddTechnical("بررسی نسخهٔ قابل‌حمل کامل نشد", exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Compared as a System.Version, so its four fields are compared numerically from left to
        /// right.
        /// </summary>
        internal static readonly Version MinimumMilelixDeskVersion = new Version(10, 8, 5, 0);

        // Log lines that point at the service or its IPC channel rather than the network.
        private static readonly Regex InternalServiceIssuePattern = new Regex(
            @"ipc.*(fail|error|unavailable)|failed.*ipc|service.*(not running|stopped|inactive|unavailable)|failed to connect.*service|connect.*service.*(fail|error)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Null by default; as a mutable static it is shared by every engine instance.
        /// </summary>
        internal static string DefaultReportsRoot = null;

        // The "[file.rs:line]" — hbb_common's own source pin, identical in every log.
        private static readonly Regex LogSourceLocation = new Regex(@"\[[^\]\r\n]*\.rs:\d+\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // timeout=5000ms, socket_timeout=7273ms, etc.
        private static readonly Regex LogTimeoutSetting = new Regex(@"\b[a-z_]*timeout[a-z_]*=[^\s,;]*", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // The same heartbeat re-emitted on every state line, line after line.
        private static readonly Regex LogHealthTag = new Regex(@"\[rendezvous-health\]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // A *logged* severity, in hbb_common's own "[time] LEVEL [source] message" layout — the level
        // sits second, not after a bracketed source. Anchored to the line start.
        private static readonly Regex LogQuietLevel = new Regex(@"^\s*\[[^\]\r\n]*\]\s+(TRACE|DEBUG|INFO)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The same layout as LogQuietLevel but without INFO, so only TRACE and DEBUG lines match.
        /// </summary>
        private static readonly Regex LogDebugLevel = new Regex(@"^\s*\[[^\]\r\n]*\]\s+(TRACE|DEBUG)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // How much recent log tail feeds a verdict, so old faults do not indict a later sign-in.
        internal static readonly TimeSpan RecentLogWindow = TimeSpan.FromHours(3);
        /// <summary>
        /// Captures the "yyyy-MM-dd HH:mm:ss" stamp only when it opens the line right after the
        /// bracket; a line with no stamp gives no match.
        /// </summary>
        private static readonly Regex LogLineStamp = new Regex(@"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.Compiled);

        // A restart leaves at least one of these behind: `start --service` / `start --server`,
        // a server restart, or the stale-process reaper that runs before a restart.
        internal static readonly Regex ServiceStartMarker = new Regex(@"\bstart --(server|service)\b|\bserver restart\b|Killing stale background processes before service/server restart", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Failures that are this installation's own.
        internal static readonly Regex PrimaryFailureLine = new Regex(
            @"\[health\]\s+(?:tcp_connect_failed|tcp_handshake_failed|registration_timeout|registration_send_failed|connection_timeout)\b"
            + "|" + @"UDP rendezvous registration failed", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // The mediator's record of the same failure ("echo"); the generic cause line is the floor.
        internal static readonly Regex EchoFailureLine = new Regex(
            @"\[health\]\s+mediator_host_stopped\b.*\brendezvous mediator error\b|\[src\]\s+rendezvous mediator error:", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // The two records are written a few moments apart.
        private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(3);

        // Names of protected media players.
        internal static readonly string[] ProtectedPlayers = new[] { "spotplayer", "spot player", "sp_player", "mapnaplayer", "faradars", "maktabkhooneh", "irandrm", "drmplayer" };

        // Every place a service can write its own log: the SYSTEM and LocalService profiles.
        internal static IEnumerable<string> ServiceLogFolders()
        {
            // Paths are produced lazily, one per enumeration step, and whether they exist is not
            // checked here.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            yield return Path.Combine(windows, @"System32\config\systemprofile\AppData\Roaming\MilelixDesk\log");
            yield return Path.Combine(windows, @"ServiceProfiles\LocalService\AppData\Roaming\MilelixDesk\log");
        }
    }
}
