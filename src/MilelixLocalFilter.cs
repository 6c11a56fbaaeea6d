/*
 * Filtering on this computer: whether the failing probes point at one place for all servers, and
 * the filtering, VPN and security programs that run here.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class LocalFilterFacts
    {
        public List<string> Suspects = new List<string>();
        public bool? Https;
    }

    internal static class MilelixLocalFilter
    {
        internal static ReachBlock Classify(List<ReachProbe> probes, bool? https, LocalFilterFacts local) { throw new NotImplementedException(); }
        internal static DiagnosticLevel Level(ReachBlock block) { throw new NotImplementedException(); }
        internal static string Finding(ReachBlock block, LocalFilterFacts local, List<ReachProbe> probes) { throw new NotImplementedException(); }
        internal static string Steps(ReachBlock block, LocalFilterFacts local) { throw new NotImplementedException(); }
        internal static string EvidenceText(LocalFilterFacts local, List<RouteEntry> routes, ReachBlock block, List<ReachProbe> probes) { throw new NotImplementedException(); }
    }

    internal static class NativeLocalFilter
    {
        internal static LocalFilterFacts Collect(Action<string> log) { throw new NotImplementedException(); }
    }
}
