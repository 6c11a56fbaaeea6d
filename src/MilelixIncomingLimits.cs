/*
 * Settings of the client that limit others' connections to this computer.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class IncomingLimit
    {
        public DiagnosticLevel Level;
        public string Title;
        public string Finding;
    }

    internal sealed class NativeIncomingOps
    {
        private readonly Action<string> log;

        internal NativeIncomingOps(Action<string> log)
        {
            this.log = log;
        }
    }

    internal static class MilelixIncomingLimits
    {
        internal sealed class Detection
        {
            public string From;
            public string Error;
            public readonly List<IncomingLimit> Limits = new List<IncomingLimit>();
            public Dictionary<string, string> Ui = new Dictionary<string, string>();
        }

        internal static Detection Detect(NativeIncomingOps ops) { throw new NotImplementedException(); }
        internal static string RowSolution(IncomingLimit limit, Dictionary<string, string> ui) { throw new NotImplementedException(); }
        internal static string AllTogether(Dictionary<string, string> ui, int count) { throw new NotImplementedException(); }
    }
}
