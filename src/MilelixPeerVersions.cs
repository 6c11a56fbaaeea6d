/*
 * The remote devices this computer connected to, read from the client's logs: attempts, results
 * and versions per remote ID.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class PeerRecord
    {
        public string Id;
        public int Attempts;
        public int Failures;
        public int OldHost;
        public int RelayFail;
        public string LastResult;
        public string Version;
        public bool LanOld;
    }

    internal sealed class PeerFinding
    {
        public string Id;
        public string Text;
        public bool Warning;
        public bool Old;
    }

    internal static class MilelixPeerVersions
    {
        internal static readonly TimeSpan Window = TimeSpan.FromDays(1);
        internal static List<PeerRecord> Analyze(List<string> lines, DateTime since) { throw new NotImplementedException(); }
        internal static List<PeerFinding> Findings(List<PeerRecord> peers) { throw new NotImplementedException(); }
    }
}
