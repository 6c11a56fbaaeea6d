/*
 * The connection path read from the client's logs: how many connections, how long they took to
 * set up, and which relay servers they used.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class ConnectionPathSummary
    {
        public int Connections;
        public double MedianSeconds;
        public double SlowestSeconds;
        public readonly List<string> RelayServers = new List<string>();

        internal static ConnectionPathSummary Parse(string text) { throw new NotImplementedException(); }
        internal static bool TrySplit(string relay, out string host, out int port) { throw new NotImplementedException(); }
        internal static string Seconds(double value) { throw new NotImplementedException(); }
        public string Technical() { throw new NotImplementedException(); }
    }

    internal static class FreshRepairPlanner
    {
        internal static string Persian(int number) { throw new NotImplementedException(); }
    }
}
