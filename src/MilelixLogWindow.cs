/*
 * Log-rule judgement: the time of a log line, the window that tells recent hits from old ones,
 * the spans in which this tool stopped the client, and the solution text of a rule.
 *
 * Line forms read (the client's layout "[yyyy-MM-dd HH:mm:ss.ffffff +hh:mm] LEVEL [src/file.rs:NN]
 * message"; FindLogSignals has already turned the source into "[src]" and "[rendezvous-health]"
 * into "[health]", both forms are accepted):
 *   a successful registration with the ID server (RegisteredAgain):
 *     "... INFO [src] [health] registration_result server=<host:port> transport=<udp|tcp> result=OK"
 *   lines that record no event (NonEventLine): a message that only echoes settings, starting with
 *     "options:", "config=", "settings:", "set option ...", "load config ...", and the periodic
 *     "[health] state|status|summary ..." lines that repeat counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal static class MilelixLogWindow
    {
        /// <summary>
        /// A line that records no event: a settings echo or a periodic state line, whose words
        /// (proxy, relay, timeout, error) name settings or counters, not something that happened.
        /// </summary>
        internal static readonly Regex NonEventLine = new Regex(
            @"^\s*\[[^\]\r\n]*\]\s+[A-Z]+\s+(?:\[[^\]\r\n]*\]\s+)?(?:(?:set|get|load(?:ed)?|sav(?:e|ed)|read)\s+(?:options?|config|settings)\b|(?:options?|config|settings)\s*[:=])"
            + @"|\[(?:rendezvous-)?health\]\s+(?:state|status|summary)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A successful registration with the ID server, after which a network failure is healed.
        /// </summary>
        internal static readonly Regex RegisteredAgain = new Regex(
            @"\[(?:rendezvous-)?health\]\s+registration_result\b.*\bresult=OK\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal sealed class RuleCount
        {
            public int Total;
            public int Recent;
            public int Older;
            public int SelfCaused;
            public DateTime? Last;
            public DateTime? FirstRecent;
            public DateTime? LastRecent;
            public DateTime? LastRegistered;
            public readonly List<DateTime> Registered = new List<DateTime>();
        }

        internal enum Verdict
        {
            Warning,
            Blip,
            Past
        }

        /// <summary>
        /// Only hits within RecentLogWindow blame the present (Warning); a network failure after
        /// which the client registered with the ID server again healed itself (Blip); hits that
        /// are all older give Past.
        /// </summary>
        internal static Verdict Judge(string code, RuleCount counted, DateTime now)
        {
            if (counted.Recent == 0)
            {
                return Verdict.Past;
            }
            // A registration proves the way to the ID server works again; it says nothing of the
            // graphics, permissions, certificates, proxy or relay. Recent hits without a time give
            // nothing to compare with, so they keep the Warning.
            bool healed = (code == "timeout" || code == "rendezvous" || code == "connection-refused"
                    || code == "connection-reset" || code == "dns")
                && counted.LastRecent.HasValue && counted.LastRegistered.HasValue
                && counted.LastRegistered.Value > counted.LastRecent.Value;
            return healed ? Verdict.Blip : Verdict.Warning;
        }

        /// <summary>
        /// The note appended to the rule's finding: how many hits and the last one (DescribeHits),
        /// how many of them were recent, and when the client registered again.
        /// </summary>
        internal static string Describe(Verdict verdict, RuleCount counted, DateTime now)
        {
            string text = DiagnosticEngine.DescribeHits(counted.Total, counted.Last);
            if (verdict == Verdict.Warning && counted.Older > 0)
            {
                text += " " + counted.Recent + " بار از آن‌ها در ۳ ساعت اخیر بود.";
            }
            else if (verdict == Verdict.Blip)
            {
                text += " پس از آن، در " + counted.LastRegistered.Value.ToString("HH:mm", CultureInfo.InvariantCulture)
                    + " ثبت در سرور شناسه دوباره انجام شد.";
            }
            return text;
        }
    }

    /// <summary>
    /// The time at the start of a client log line: "[yyyy-MM-dd HH:mm:ss.ffffff +hh:mm] LEVEL
    /// [src/file.rs:NN] message". The client writes its own local time, so the offset is not
    /// applied.
    /// </summary>
    internal static class MilelixLogTime
    {
        private static readonly Regex Stamp = new Regex(@"^\s*\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The line's local time to the second, or null for a line without a stamp.
        /// </summary>
        internal static DateTime? Parse(string line)
        {
            Match match = Stamp.Match(line ?? "");
            DateTime time;
            if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
            {
                return null;
            }
            return time;
        }
    }

    internal static class MilelixSelfStops
    {
        internal sealed class Span
        {
            public DateTime Start;
            public DateTime End;
        }

        /// <summary>
        /// Nothing in this program stops the client, so there are no spans.
        /// </summary>
        internal static List<Span> Current()
        {
            return new List<Span>();
        }

        /// <summary>
        /// The spans for the technical section, "start - end" each.
        /// </summary>
        internal static string Describe(List<Span> spans)
        {
            return string.Join("; ", spans.Select(span => span.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " - " + span.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>
        /// The text without the lines stamped inside a span; lines without a time stay.
        /// </summary>
        internal static string WithoutCovered(string text, List<Span> spans)
        {
            if (string.IsNullOrEmpty(text) || spans == null || spans.Count == 0)
            {
                return text ?? "";
            }
            return string.Join("\n", text.Split('\n').Where(line => !Covered(spans, MilelixLogTime.Parse(line))).ToArray());
        }

        /// <summary>
        /// The stamp lies within a span, ends included.
        /// </summary>
        internal static bool Covered(IList<Span> spans, DateTime? stamp)
        {
            return spans != null && stamp.HasValue && spans.Any(span => stamp.Value >= span.Start && stamp.Value <= span.End);
        }
    }

    internal static class MilelixGuidance
    {
        /// <summary>
        /// The rule's solution, pointing at the row's action by its label when it has one.
        /// </summary>
        internal static string ForResult(string solution, DiagnosticActionKind actionKind, string actionLabel)
        {
            if (actionKind == DiagnosticActionKind.None || string.IsNullOrWhiteSpace(actionLabel))
            {
                return solution ?? "";
            }
            return (solution ?? "") + " برای این کار «" + actionLabel + "» را در همین ردیف بزنید.";
        }
    }
}
