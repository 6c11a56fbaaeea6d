/*
 * Judgements on Windows state that the engine's checks read: firewall profiles, system events,
 * name resolution, the portable leftover and the UDP replies seen in the client's log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrilaVia
{
    internal sealed class SystemEventRecord
    {
        public DateTime Time;
        public int EventId;
        public string Source;
        public string Message;
    }

    internal static class MilelixScanFacts
    {
        internal static readonly int[] SystemEventIds = { 41, 1074, 1076, 6008, 7031, 7034 };
        /// <summary>
        /// The product's server names, resolved by TestDnsNames through Windows' resolver.
        /// </summary>
        internal static readonly string[] DnsNames = { "dorsandesk.example", "id.dorsandesk.example" };

        private static readonly int[] ServiceCrashIds = { 7031, 7034 };
        private static readonly int[] UnexpectedShutdownIds = { 41, 1076, 6008 };
        private static readonly Regex ProductName = new Regex(@"(?i)milelix[\s_-]*desk|dorsandesk|درسان[\u200C\s_-]*دسک");
        // Marks a probe that the client's log, not this run's own probe, showed answering.
        private const string LogReplyOutcome = "پاسخ سرور در لاگ درسان‌دسک ثبت شده است";
        private const string ErrorPrefix = "خطا: ";

        /// <summary>
        /// True when some profile flags were read and every one is off; no flags say nothing.
        /// </summary>
        internal static bool AllProfilesOff(List<bool> enabledFlags)
        {
            return enabledFlags.Count > 0 && enabledFlags.All(enabled => !enabled);
        }

        /// <summary>
        /// Shutdown and restart events always count; a service crash counts only when it is the
        /// client's own service, since other services crash on every machine.
        /// </summary>
        internal static bool Relevant(SystemEventRecord record)
        {
            return !ServiceCrashIds.Contains(record.EventId) || ProductName.IsMatch(record.Message ?? string.Empty);
        }

        /// <summary>
        /// One sentence naming how often each kind happened and when last: unexpected shutdowns
        /// (41, 6008 and 1076 tell of the same shutdown, so the largest of their counts is used),
        /// shutdowns someone asked for (1074, with the program that asked) and crashes of the
        /// client's service. Null when there are no records; unexpected when the service crashed.
        /// </summary>
        internal static string DescribeSystemEvents(List<SystemEventRecord> records, out bool unexpected)
        {
            List<SystemEventRecord> crashes = records.Where(r => ServiceCrashIds.Contains(r.EventId)).ToList();
            unexpected = crashes.Count > 0;
            if (records.Count == 0) return null;
            var parts = new List<string>();
            List<SystemEventRecord> powerLoss = records.Where(r => UnexpectedShutdownIds.Contains(r.EventId)).ToList();
            if (powerLoss.Count > 0)
            {
                int times = UnexpectedShutdownIds.Max(id => powerLoss.Count(r => r.EventId == id));
                parts.Add("خاموشی ناگهانی رایانه (قطع برق یا خاموش‌کردن با دکمه) " + times + " بار، آخرین " + Stamp(powerLoss));
            }
            List<SystemEventRecord> asked = records.Where(r => r.EventId == 1074).OrderByDescending(r => r.Time).ToList();
            if (asked.Count > 0)
            {
                Match by = Regex.Match(asked[0].Message ?? string.Empty, @"[^\s\\""()]+\.exe", RegexOptions.IgnoreCase);
                parts.Add("خاموش یا راه‌اندازی دوبارهٔ رایانه به دستور کاربر، برنامه یا به‌روزرسانی ویندوز " + asked.Count + " بار، آخرین " + Stamp(asked)
                    + (by.Success ? " (به دستور " + by.Value + ")" : ""));
            }
            if (crashes.Count > 0)
                parts.Add("توقف ناگهانی سرویس درسان‌دسک " + crashes.Count + " بار، آخرین " + Stamp(crashes));
            return "ویندوز این رویدادها را ثبت کرده است: " + string.Join("؛ ", parts.ToArray()) + ".";
        }

        /// <summary>The newest record's time, as rows show it.</summary>
        private static string Stamp(List<SystemEventRecord> records)
        {
            return records.Max(r => r.Time).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The addresses the resolver gives for host, or its error, or a time-out note once
        /// timeoutMs has passed; a slow lookup is left running rather than waited for.
        /// </summary>
        internal static string Resolve(string host, int timeoutMs, Func<string, IPAddress[]> resolver)
        {
            Task<IPAddress[]> lookup = Task.Run(() => resolver(host));
            try
            {
                if (!lookup.Wait(timeoutMs))
                    return "در " + (timeoutMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " ثانیه پاسخی نیامد";
                return lookup.Result.Length == 0 ? ErrorPrefix + "نشانی‌ای برنگشت"
                    : string.Join(", ", lookup.Result.Select(a => a.ToString()).ToArray());
            }
            catch (Exception ex)
            {
                return ErrorPrefix + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Whether a Resolve text is a list of addresses rather than an error or time-out note.
        /// </summary>
        internal static bool Resolved(string text)
        {
            IPAddress address;
            return !string.IsNullOrWhiteSpace(text)
                && text.Split(new[] { ", " }, StringSplitOptions.None).All(part => IPAddress.TryParse(part, out address));
        }

        /// <summary>
        /// A portable leftover: the executable is in the folder and no installation owns the
        /// folder (compared as full paths, without regard to case or a closing separator).
        /// </summary>
        internal static bool IsPortableLeftover(string folder, bool hasProgram, List<string> installedFolders)
        {
            return hasProgram && !installedFolders.Any(installed => string.Equals(FullFolder(installed), FullFolder(folder), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The folder as a full path without a closing separator.</summary>
        private static string FullFolder(string folder)
        {
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Marks as Connected and Ok each UDP probe still Indeterminate whose server's reply the
        /// client's log shows within window before now; a probe this run settled keeps its verdict.
        /// Returns how many probes changed.
        /// </summary>
        internal static int ApplyUdpEvidence(List<EndpointProbeResult> probes, RegistrationScan registration, DateTime now, TimeSpan window)
        {
            int applied = 0;
            foreach (EndpointProbeResult probe in probes.Where(p => p.Endpoint.Protocol == EndpointProtocol.Udp
                && p.ConnectionState == EndpointConnectionState.Indeterminate))
            {
                DateTime last;
                if ((!registration.UdpReplies.TryGetValue(probe.Endpoint.Address, out last)
                    && !registration.UdpReplies.TryGetValue(probe.Endpoint.AddressAndPort, out last)) || now - last > window)
                    continue;
                probe.ConnectionState = EndpointConnectionState.Connected;
                probe.Level = DiagnosticLevel.Ok;
                probe.Outcome = LogReplyOutcome + " (" + last.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                applied++;
            }
            return applied;
        }

        /// <summary>
        /// The UDP destinations counted by state, in the words of the run's own UDP summary, with
        /// how many of the answered ones rest on the client's log.
        /// </summary>
        internal static string UdpSummary(List<EndpointProbeResult> probes)
        {
            List<EndpointProbeResult> udp = probes.Where(p => p.Endpoint.Protocol == EndpointProtocol.Udp).ToList();
            int answered = udp.Count(p => p.ConnectionState == EndpointConnectionState.Connected);
            int fromLog = udp.Count(p => p.ConnectionState == EndpointConnectionState.Connected && (p.Outcome ?? "").StartsWith(LogReplyOutcome, StringComparison.Ordinal));
            return "نتیجه " + udp.Count + " مقصد UDP: پاسخ‌دار " + answered + " (" + fromLog + " از روی لاگ درسان‌دسک)، رد صریح "
                + udp.Count(p => p.ConnectionState == EndpointConnectionState.Disconnected) + "، بی‌پاسخ و نامشخص "
                + udp.Count(p => p.ConnectionState == EndpointConnectionState.Indeterminate) + ".";
        }
    }
}
