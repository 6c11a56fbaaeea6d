/*
 * The network card address that the client's ID is made from, the ID stored in its config file,
 * and the card its service goes out through.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    internal sealed class DiagnosticResultText
    {
        public string Finding;
        public string Solution;
    }

    internal sealed class MacCard
    {
        public string Name;
        public string MacText;
    }

    internal sealed class CloneMacState
    {
        public bool Applies;
        public MacCard Card;
        public string Id;
        public string Override;
        public string VmModel;
    }

    internal sealed class NativeCloneMacOps
    {
        private readonly Action<string> log;

        internal NativeCloneMacOps(Action<string> log)
        {
            this.log = log;
        }

        internal List<MacCard> Cards() { throw new NotImplementedException(); }
    }

    internal static class MilelixCloneMac
    {
        internal static CloneMacState Assess(NativeCloneMacOps ops) { throw new NotImplementedException(); }
    }

    internal static class MilelixStoredId
    {
        internal static string Read(Action<string> log) { throw new NotImplementedException(); }
    }

    internal static class MilelixIdReset
    {
        internal static DiagnosticResultText CloneHint(string stored, CloneMacState assessed, List<MacCard> cards) { throw new NotImplementedException(); }
    }
}
