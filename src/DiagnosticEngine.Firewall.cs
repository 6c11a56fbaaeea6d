/*
 * Diagnoses whether the Windows firewall is stopping the client's UDP traffic to its server
 * endpoints. It first asks PowerShell for each firewall profile's state, default outbound action
 * and log file, and reads the registry instead if that fails. It then scans the configured log
 * files plus the default pfirewall.log for recent UDP drops to the known endpoints. Matching
 * endpoint probes are marked as errors, and exactly one finding is reported, chosen in this order
 * of priority: logged drops, an outbound Block policy, all profiles off, or a clean result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        private void TestWindowsFirewall()
        {
            // The check runs only where the path separator is a backslash, that is, on Windows;
            // elsewhere it returns before reporting any progress or finding.
            if (Path.DirectorySeparatorChar != '\\') return;
            Report(59, "در حال بررسی سیاست خروجی فایروال ویندوز...");
            var profileChecked = false;
            var outboundBlocked = false;
            var profilesEnabled = new List<bool>();
            var candidateLogPaths = new List<string>();
            try
            {
                // The script emits one tab-separated line per profile with seven fields: marker,
                // name, Enabled, whether it is active, DefaultOutboundAction, LogBlocked and
                // LogFileName. DomainAuthenticated is mapped to Domain so it matches the firewall
                // profile name. If no connection profile is returned, every profile counts as
                // active.
                const string script = "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " +
                    "$active=@(Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object { if($_.NetworkCategory -eq 'DomainAuthenticated'){'Domain'}else{[string]$_.NetworkCategory} } | Select-Object -Unique); " +
                    "Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object { $name=$_.Name; $isActive=($active.Count -eq 0 -or $active -contains $name); \"PROFILE`t$name`t$($_.Enabled)`t$isActive`t$($_.DefaultOutboundAction)`t$($_.LogBlocked)`t$($_.LogFileName)\" }";
                var result = RunPowerShell(script, 10000);
                AddTechnical("بررسی پروفایل فایروال", "ExitCode=" + result.ExitCode + "; TimedOut=" + result.TimedOut);
                if (!result.TimedOut && result.ExitCode == 0)
                {
                    profileChecked = true;
                    var lines = (result.Output ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var rawLine in lines)
                    {
                        // A leading byte-order mark is stripped, because the UTF-8 output encoding
                        // can prefix the first line with one and it would hide the PROFILE marker.
                        var line = rawLine.Trim().TrimStart('\uFEFF');
                        if (!line.StartsWith("PROFILE\t", StringComparison.OrdinalIgnoreCase)) continue;
                        var fields = SplitTabFields(line);
                        if (fields.Length < 7) continue;
                        bool enabled;
                        // A value that fails to parse leaves enabled false, so an unreadable
                        // profile counts as disabled.
                        bool.TryParse(fields[2], out enabled);
                        // The flag of every profile is recorded, whether or not it is active; this
                        // list later feeds the all-profiles-off test.
                        profilesEnabled.Add(enabled);
                        bool isActiveProfile;
                        bool.TryParse(fields[3], out isActiveProfile);
                        // Only a profile that is both enabled and active, with an outbound action
                        // of Block, counts as blocking outbound traffic.
                        if (enabled && isActiveProfile && fields[4].Equals("Block", StringComparison.OrdinalIgnoreCase)) outboundBlocked = true;
                        if (!string.IsNullOrWhiteSpace(fields[6])) candidateLogPaths.Add(Environment.ExpandEnvironmentVariables(fields[6]));
                        AddTechnical("پروفایل فایروال ویندوز", "Name=" + fields[1] + "; Enabled=" + fields[2] + "; Active=" + fields[3] + "; DefaultOutbound=" + fields[4] + "; LogBlocked=" + fields[5] + "; LogFile=" + SafePath(fields[6]));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(result.Output)) AddTechnical("خروجی بررسی فایروال", SafePath(Regex.Replace(result.Output, "\\s+", " ")));
            }
            catch (Exception ex)
            {
                AddTechnical("خطای بررسی پروفایل فایروال", ex.GetBaseException().Message);
            }
            if (!profileChecked)
            {
                // خواندن مستقیم رجیستری حتی زمانی که PowerShell/WMI در دسترس یا تأییدپذیر نباشند
                try
                {
                    // The registry gives no active-network information, so here any enabled
                    // profile with an outbound block counts as blocking.
                    var regProfiles = FirewallProfileState.ReadRegistry();
                    foreach (var rp in regProfiles)
                    {
                        // profileChecked becomes true only if the registry yields at least one
                        // profile, so an empty result leaves the check unconfirmed.
                        profileChecked = true;
                        profilesEnabled.Add(rp.Enabled);
                        if (rp.Enabled && rp.OutboundBlock) outboundBlocked = true;
                        if (!string.IsNullOrWhiteSpace(rp.LogFile)) candidateLogPaths.Add(Environment.ExpandEnvironmentVariables(rp.LogFile));
                        AddTechnical("پروفایل فایروال ویندوز (رجیستری)", "Name=" + rp.Name + "; Enabled=" + rp.Enabled + "; DefaultOutbound=" + (rp.OutboundBlock ? "Block" : "Allow") + "; LogFile=" + SafePath(rp.LogFile));
                    }
                }
                catch (Exception ex) { AddTechnical("خطای خواندن فایروال از رجیستری", ex.GetBaseException().Message); }
            }
            // The default log location is always added, so drops can still be found when neither
            // source reports a log path.
            var systemLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "LogFiles", "Firewall", "pfirewall.log");
            candidateLogPaths.Add(systemLog);
            var droppedEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are de-duplicated case-insensitively, so a profile path equal to the default
            // log is read only once.
            var distinctLogs = candidateLogPaths.Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var logPath in distinctLogs)
            {
                try
                {
                    if (!File.Exists(logPath)) continue;
                    var info = new FileInfo(logPath);
                    // A bounded tail can contain data rows but no "#Fields:" header, so the
                    // beginning of the file is read first, then the bounded recent tail.
                    var headerTail = ReadTailFromRange(logPath, 0L, Math.Min(info.Length, 8192L), 8192);
                    // This second read covers the whole file, bounded to the last 2 MB, and
                    // supplies the recent rows that are matched against the header.
                    var bodyTail = ReadTailFromRange(logPath, 0L, info.Length, 2 * 1024 * 1024);
                    var logText = headerTail + Environment.NewLine + bodyTail;
                    // The time window starts one minute before this run began, so drops caused by
                    // the run's own probes fall inside it.
                    foreach (var dropped in FindRecentUdpDrops(logText, run.StartedAt.AddMinutes(-1), serverEndpoints)) droppedEndpoints.Add(dropped);
                    // MatchingDrops is the running total across all logs read so far, not the
                    // count for this file alone.
                    AddTechnical("بررسی لاگ فایروال", SafePath(logPath) + "; Size=" + info.Length + "; MatchingDrops=" + droppedEndpoints.Count);
                }
                catch (Exception ex)
                {
                    AddTechnical("خطای خواندن لاگ فایروال", SafePath(logPath) + "; " + ex.GetBaseException().Message);
                }
            }
            // Logged drops take precedence over every other finding. If no profile could be read
            // and no drops were found, no finding is added at all.
            if (droppedEndpoints.Count > 0)
            {
                // Only UDP probes are marked, and they are linked to drops through the endpoint's
                // DisplayText, the same string FindRecentUdpDrops returns.
                foreach (var probe in run.EndpointProbes.Where(item => item.Endpoint.Protocol == EndpointProtocol.Udp && droppedEndpoints.Contains(item.Endpoint.DisplayText)))
                {
                    probe.Level = DiagnosticLevel.Error;
                    probe.ConnectionState = EndpointConnectionState.Disconnected;
                    probe.Outcome = "فایروال ویندوز بسته را حذف کرده است";
                }
                Add(DiagnosticLevel.Error, "مسدودشدن UDP در فایروال ویندوز", "در لاگ فایروال ویندوز، حذف بسته UDP برای این مقصدها ثبت شد: " + string.Join("، ", droppedEndpoints.ToArray()) + ".", "برای درسان\u200Cدسک یا مقصدهای ذکرشده قانون خروجی UDP مجاز ایجاد کنید و بررسی تازه را اجرا کنید. اگر رایانه تحت مدیریت سازمان است، این کار باید توسط مدیر شبکه انجام شود.", 59, actionKind: DiagnosticActionKind.FirewallSettings, actionLabel: "باز کردن فایروال ویندوز");
            }
            else if (outboundBlocked)
            {
                // A default Block policy is only a warning, since a separate allow rule could
                // still let the traffic through.
                Add(DiagnosticLevel.Warning, "سیاست خروجی فایروال ویندوز", "در دست\u200Cکم یک پروفایل فعال فایروال، سیاست پیش\u200Cفرض ارتباط خروجی روی Block است. ممکن است قانون مجازکننده جداگانه وجود داشته باشد؛ بنابراین این مورد به\u200Cتنهایی مسدودی قطعی پورت نیست.", "وجود قانون Allow برای برنامه درسان\u200Cدسک و UDP مقصدهای گزارش را بررسی کنید. در رایانه سازمانی، مدیر شبکه باید Policy مؤثر را کنترل کند.", 59, actionKind: DiagnosticActionKind.FirewallSettings, actionLabel: "باز کردن فایروال ویندوز");
            }
            else if (MilelixScanFacts.AllProfilesOff(profilesEnabled))
            {
                // This is reached only when there are no drops and no outbound block, and
                // MilelixScanFacts reports every collected profile flag as off.
                Add(DiagnosticLevel.Info, "فایروال ویندوز خاموش است", "فایروال ویندوز در همهٔ پروفایل\u200Cها (Domain، Private و Public) خاموش است؛ پس جلوی درسان\u200Cدسک را نمی\u200Cگیرد.", "اگر خاموش\u200Cبودن فایروال عمدی نیست (سیاست سازمان یا آنتی\u200Cویروس دیگر)، آن را با مدیر شبکه روشن کنید؛ قاعده\u200Cهای اجازهٔ درسان\u200Cدسک آماده است. فایروال شبکه یا آنتی\u200Cویروس جداگانه بررسی نمی\u200Cشود.", 59);
            }
            else if (profileChecked)
            {
                Add(DiagnosticLevel.Info, "سیاست خروجی فایروال ویندوز", "در پروفایل\u200Cهای فعال، سیاست پیش\u200Cفرض خروجی Block مشاهده نشد و حذف صریح مقصدهای UDP نیز در لاگ قابل\u200Cخواندن فایروال پیدا نشد.", "این نتیجه وجود قانون خاص، آنتی\u200Cویروس یا فایروال شبکه را رد نمی\u200Cکند؛ بی\u200Cپاسخ\u200Cماندن UDP همچنان نتیجه قطعی باز یا بسته بودن پورت نیست.", 59);
            }
        }

        /// <summary>
        /// Returns the DisplayText of each UDP endpoint that has a recent DROP row in the log text.
        /// Column positions come from the most recent "#Fields:" header, rows that appear before
        /// any header are ignored, and the result is a case-insensitive set, so repeated drops for
        /// the same endpoint collapse into one entry.
        /// </summary>
        internal static IEnumerable<string> FindRecentUdpDrops(string logText, DateTime since, IEnumerable<ServerEndpoint> endpoints)
        {
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty or whitespace-only text yields an empty set rather than null.
            if (string.IsNullOrWhiteSpace(logText)) return results;
            string[] fields = null;
            foreach (var line in logText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                // Substring(8) skips the eight characters of "#Fields:". A later header replaces
                // the earlier column layout for the rows that follow it.
                if (trimmed.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) fields = Regex.Split(trimmed.Substring(8).Trim(), "\\s+");
                else if (!trimmed.StartsWith("#", StringComparison.Ordinal) && fields != null)
                {
                    var values = Regex.Split(trimmed, "\\s+");
                    // Rows with fewer values than header columns are skipped, which also protects
                    // the index lookups below.
                    if (values.Length < fields.Length) continue;
                    var dateIndex = Array.FindIndex(fields, item => item.Equals("date", StringComparison.OrdinalIgnoreCase));
                    var timeIndex = Array.FindIndex(fields, item => item.Equals("time", StringComparison.OrdinalIgnoreCase));
                    var actionIndex = Array.FindIndex(fields, item => item.Equals("action", StringComparison.OrdinalIgnoreCase));
                    var protocolIndex = Array.FindIndex(fields, item => item.Equals("protocol", StringComparison.OrdinalIgnoreCase));
                    var destinationIndex = Array.FindIndex(fields, item => item.Equals("dst-ip", StringComparison.OrdinalIgnoreCase));
                    var portIndex = Array.FindIndex(fields, item => item.Equals("dst-port", StringComparison.OrdinalIgnoreCase));
                    // A header missing any of the six required columns makes every row under it
                    // unusable.
                    if (dateIndex < 0 || timeIndex < 0 || actionIndex < 0 || protocolIndex < 0 || destinationIndex < 0 || portIndex < 0) continue;
                    if (!values[actionIndex].Equals("DROP", StringComparison.OrdinalIgnoreCase)) continue;
                    // Both the protocol name and IP protocol number 17 (UDP) are accepted.
                    if (!values[protocolIndex].Equals("UDP", StringComparison.OrdinalIgnoreCase) && !values[protocolIndex].Equals("17", StringComparison.OrdinalIgnoreCase)) continue;
                    DateTime recorded;
                    // Timestamps must match exactly, with a date in yyyy-MM-dd form and a 24-hour
                    // time such as 14:05:09; anything else drops the row.
                    if (!DateTime.TryParseExact(values[dateIndex] + " " + values[timeIndex], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out recorded)) continue;
                    // pfirewall.log may be interpreted as local wall-clock time or UTC depending on
                    // Windows version/settings. Accept either interpretation around the current run
                    // so a UTC log is not ignored merely because the local offset is large.
                    var localRecorded = DateTime.SpecifyKind(recorded, DateTimeKind.Local);
                    // With a local offset of +03:30, a row stamped 10:00 is tried both as 10:00
                    // local time and as 13:30 local time, which is the same instant read as UTC.
                    var utcRecorded = DateTime.SpecifyKind(recorded, DateTimeKind.Utc).ToLocalTime();
                    // The upper bound allows rows stamped up to three minutes after now, so small
                    // clock differences do not exclude fresh entries.
                    var upperBound = DateTime.Now.AddMinutes(3);
                    var freshEnough = (localRecorded >= since && localRecorded <= upperBound) || (utcRecorded >= since && utcRecorded <= upperBound);
                    if (!freshEnough) continue;
                    int port;
                    if (!int.TryParse(values[portIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) continue;
                    foreach (var endpoint in endpoints)
                    {
                        // The destination must equal the endpoint's Address as a string, ignoring
                        // case. An address written in a different textual form than the log's
                        // would therefore not match.
                        if (endpoint.Protocol == EndpointProtocol.Udp && endpoint.Port == port && endpoint.Address.Equals(values[destinationIndex], StringComparison.OrdinalIgnoreCase)) results.Add(endpoint.DisplayText);
                    }
                }
            }
            return results;
        }
    }
}
