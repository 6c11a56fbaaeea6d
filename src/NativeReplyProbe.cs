/*
 * The reply probe: the rendezvous protocol exchange with the ID servers that tells whether their
 * replies come back to this computer.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal enum ReplyVerdict
    {
        None,
        Ok,
        TcpLost
    }

    internal sealed class ReplyExchange
    {
        public ReachEndpoint Endpoint;
        public string Detail;
    }

    internal static class NativeReplyProbe
    {
        internal static List<ReplyExchange> Run(List<ReachProbe> probes, Action<string> log) { throw new NotImplementedException(); }
    }

    internal static class MilelixReplyProbe
    {
        internal static ReplyVerdict Verdict(List<ReplyExchange> exchanges) { throw new NotImplementedException(); }
        internal static DiagnosticLevel Level(ReplyVerdict verdict) { throw new NotImplementedException(); }
        internal static string Finding(ReplyVerdict verdict, List<ReplyExchange> exchanges) { throw new NotImplementedException(); }
        internal static string Steps(ReplyVerdict verdict) { throw new NotImplementedException(); }
    }
}
