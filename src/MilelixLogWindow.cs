/*
 * Log-rule judgement: the time of a log line, the window that tells recent hits from old ones,
 * the spans in which this tool stopped the client, and the solution text of a rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal static class MilelixLogWindow
    {
        internal static readonly Regex NonEventLine = new Regex("(?!)");
        internal static readonly Regex RegisteredAgain = new Regex("(?!)");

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

        internal static Verdict Judge(string code, RuleCount counted, DateTime now)
        {
            throw new NotImplementedException();
        }

        internal static string Describe(Verdict verdict, RuleCount counted, DateTime now)
        {
            throw new NotImplementedException();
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

        internal static List<Span> Current()
        {
            throw new NotImplementedException();
        }

        internal static string Describe(List<Span> spans)
        {
            throw new NotImplementedException();
        }

        internal static string WithoutCovered(string text, List<Span> spans)
        {
            throw new NotImplementedException();
        }

        internal static bool Covered(IList<Span> spans, DateTime? stamp)
        {
            throw new NotImplementedException();
        }
    }

    internal static class MilelixGuidance
    {
        internal static string ForResult(string solution, DiagnosticActionKind actionKind, string actionLabel)
        {
            throw new NotImplementedException();
        }
    }
}
