/*
 * Judgements on Windows state that the engine's checks read: firewall profiles, system events,
 * name resolution, the portable leftover and the UDP replies seen in the client's log.
 */
using System;
using System.Collections.Generic;
using System.Net;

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
        internal static readonly string[] DnsNames = new string[0];

        internal static bool AllProfilesOff(List<bool> enabledFlags) { throw new NotImplementedException(); }
        internal static bool Relevant(SystemEventRecord record) { throw new NotImplementedException(); }
        internal static string DescribeSystemEvents(List<SystemEventRecord> records, out bool unexpected) { throw new NotImplementedException(); }
        internal static string Resolve(string host, int timeoutMs, Func<string, IPAddress[]> resolver) { throw new NotImplementedException(); }
        internal static bool Resolved(string text) { throw new NotImplementedException(); }
        internal static bool IsPortableLeftover(string folder, bool hasProgram, List<string> installedFolders) { throw new NotImplementedException(); }
        internal static int ApplyUdpEvidence(List<EndpointProbeResult> probes, RegistrationScan registration, DateTime now, TimeSpan window) { throw new NotImplementedException(); }
        internal static string UdpSummary(List<EndpointProbeResult> probes) { throw new NotImplementedException(); }
    }
}
