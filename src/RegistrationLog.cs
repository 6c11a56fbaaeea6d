/*
 * The client's registration with its ID servers, read from its logs, and the wording of the rows
 * that tell its state.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class RegistrationScan
    {
        public bool RegisteredNow;
        public bool Rejected;
        public bool NotRegistered;
        public bool RepliesLost;
        public bool Explicit;
        public int TooFrequent;
        public DateTime? LastTooFrequent;
        public int HandshakeFailures;
        public int FailuresBeforeChange;
        public int FailuresAfterChange;
        /// <summary>
        /// The last time each ID server's UDP reply shows in the log, keyed by server address.
        /// </summary>
        public readonly Dictionary<string, DateTime> UdpReplies = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public string Technical()
        {
            throw new NotImplementedException();
        }
    }

    internal static class RegistrationLog
    {
        internal static RegistrationScan Parse(string text) { throw new NotImplementedException(); }
        internal static DateTime? LineTime(string line) { throw new NotImplementedException(); }
        internal static bool LooksCloned(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string RejectedFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string RejectedSolution(Version installed) { throw new NotImplementedException(); }
        internal static string NotRegisteredFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string NotRegisteredSolution(RegistrationScan scan, Version installed) { throw new NotImplementedException(); }
        internal static string StateFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string TooFrequentFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string TooFrequentSolution(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string HandshakeFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string HandshakeSolution() { throw new NotImplementedException(); }
        internal static string AddressChangeFinding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string UpdateServerFinding(RegistrationScan scan) { throw new NotImplementedException(); }
    }

    internal static class MilelixReplyLoss
    {
        internal static string Finding(RegistrationScan scan) { throw new NotImplementedException(); }
        internal static string Steps() { throw new NotImplementedException(); }
    }
}
