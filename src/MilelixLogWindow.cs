/*
 * Log-rule judgement: the time of a log line, the window that tells recent hits from old ones,
 * the spans in which this tool stopped the client, and the solution text of a rule.
 */
using System;
using System.Collections.Generic;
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

    internal static class MilelixLogTime
    {
        internal static DateTime? Parse(string line)
        {
            throw new NotImplementedException();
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
