/*
 * The client's copies on this computer and its echo-cancellation option.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class CopyCandidate
    {
        public string Folder;
        public string Version;
        public bool Running;
    }

    internal sealed class CopyPlan
    {
        public readonly List<CopyCandidate> Idle = new List<CopyCandidate>();
    }

    internal sealed class NativeOldCopyOps
    {
        private readonly Action<string> log;

        internal NativeOldCopyOps(Action<string> log)
        {
            this.log = log;
        }

        internal List<CopyCandidate> Gather() { throw new NotImplementedException(); }
    }

    internal static class MilelixOldCopies
    {
        internal static CopyPlan Plan(List<CopyCandidate> gathered) { throw new NotImplementedException(); }
        internal static string Detect(CopyPlan plan) { throw new NotImplementedException(); }
    }

    internal sealed class NativeEchoOps
    {
        private readonly Action<string> log;
        private readonly string option;

        internal NativeEchoOps(Action<string> log, string option)
        {
            this.log = log;
            this.option = option;
        }
    }

    internal static class MilelixEchoOption
    {
        internal static string Detect(NativeEchoOps ops, out DiagnosticLevel level) { throw new NotImplementedException(); }
    }
}
