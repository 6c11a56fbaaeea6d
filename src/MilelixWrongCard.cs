/*
 * The network adapters of this computer, the one the client's direct-internet option would use,
 * and the adapter the client's service actually went out through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    internal sealed class CardAdapter
    {
        public string Name;
        public NetworkInterfaceType Type;
    }

    internal sealed class NativeWrongCardOps
    {
        private readonly Action<string> log;

        internal NativeWrongCardOps(Action<string> log)
        {
            this.log = log;
        }

        internal List<CardAdapter> Adapters() { throw new NotImplementedException(); }
    }

    internal static class MilelixCardSelection
    {
        internal static CardAdapter Pick(List<CardAdapter> adapters, out IPAddress chosen) { throw new NotImplementedException(); }
        internal static string Describe(CardAdapter card, bool picked) { throw new NotImplementedException(); }
    }

    internal static class MilelixWrongCard
    {
        internal static List<string> ReadLines(IEnumerable<FileInfo> files, DateTime since, int maxBytes) { throw new NotImplementedException(); }
        internal static string Detect(NativeWrongCardOps ops) { throw new NotImplementedException(); }
    }
}
