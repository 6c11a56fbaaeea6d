/*
 * Server reach: the endpoints of the client's ID and relay servers, their TCP probes, the facts
 * gathered on failing addresses and the verdict on where the block lies.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class ReachSnapshot
    {
        public List<ReachEndpoint> Endpoints = new List<ReachEndpoint>();
        public bool ConfigRead;
        public List<ReachProbe> Probes = new List<ReachProbe>();
        public List<ReplyExchange> Exchanges = new List<ReplyExchange>();
        public readonly List<ReachFacts> Failing = new List<ReachFacts>();
        public long Ms;
        public string RouteOutput = "";
        public List<RouteEntry> Routes = new List<RouteEntry>();

        /// <summary>
        /// The verdict on the protocol exchanges with the ID servers; None when there were none.
        /// </summary>
        public ReplyVerdict Replies
        {
            get { return MilelixReplyProbe.Verdict(Exchanges); }
        }
    }

    internal sealed class ReachEndpoint
    {
        public string Host;
        public int Port;
        public string Source;
        public int AuxOf;

        public string Text
        {
            get { return Host + ":" + Port; }
        }
    }

    internal sealed class ReachProbe
    {
        public ReachEndpoint Endpoint;
        public string Ip;
        public bool Ok;
        public bool DnsFailed;
        public int Error;
        public string ErrorName;
        public long Ms;

        public string Detail
        {
            get { throw new NotImplementedException(); }
        }
    }

    internal sealed class ReachFacts
    {
        public string Ip;
        public List<ReachProbe> Probes = new List<ReachProbe>();
        public int WorkingEndpoints;
        public TraceResult Trace;
        public TraceResult Reference;
        public List<string> OwnAddresses = new List<string>();
        public List<string> DefaultGateways = new List<string>();
        public List<RouteEntry> CoveringRoutes = new List<RouteEntry>();
        public List<ReachFirewallRule> FirewallBlocks = new List<ReachFirewallRule>();
        public List<string> Vpn = new List<string>();
        public bool DefaultRouteViaVpn;
        public string DefaultInterface;
        public List<string> SecurityProducts = new List<string>();
        public string Proxy;
    }

    internal sealed class ReachFirewallRule
    {
        public string Name;
        public string RemoteAddresses;
        public string Application;
        public string Grouping;
        public bool Outbound;
        public object Handle;
    }

    internal enum BlockPlace
    {
        ThisPc,
        Network,
        Provider,
        Server,
        Unknown
    }

    internal enum ReachBlock
    {
        None,
        ThisPc,
        Network,
        Provider
    }

    internal sealed class ReachVerdict
    {
        public BlockPlace Place;
        public string Where;
        public string Steps;
    }

    internal sealed class TraceResult
    {
        public string Target;
        public string Tool;
        public string Raw = "";
        public bool TimedOut;
        public readonly List<TraceHop> Hops = new List<TraceHop>();

        public string Summary
        {
            get { throw new NotImplementedException(); }
        }
    }

    internal sealed class TraceHop
    {
        public int Hop;
        public string Address;
        public bool Answered;
        public bool Unreachable;
        public bool LocalFailure;
    }

    internal sealed class RouteEntry
    {
        public string Interface;
        public bool Persistent;
        public string Text;
    }

    internal static class MilelixServerReach
    {
        internal static List<ReachEndpoint> Endpoints(List<string> ids, List<string> relays, List<string> tableIds, LiveServers live) { throw new NotImplementedException(); }
        internal static List<string> FailingAddresses(List<ReachProbe> probes) { throw new NotImplementedException(); }
        internal static List<ReachProbe> PortOnlyFailures(List<ReachProbe> probes) { throw new NotImplementedException(); }
        internal static List<string> MovedAddresses(List<ReachProbe> probes, List<string> candidates, bool configRead) { throw new NotImplementedException(); }
        internal static string MovedStage(string ip) { throw new NotImplementedException(); }
        internal static string MovedFinding(string ip) { throw new NotImplementedException(); }
        internal static ReachVerdict Decide(ReachFacts facts) { throw new NotImplementedException(); }
        internal static string Stage(string ip) { throw new NotImplementedException(); }
        internal static string Finding(ReachFacts facts, ReachVerdict verdict) { throw new NotImplementedException(); }
        internal static string ProbeText(IEnumerable<ReachProbe> group) { throw new NotImplementedException(); }
        internal static TraceResult ParseTrace(string ip, string output) { throw new NotImplementedException(); }
        internal static List<RouteEntry> ParseRoutes(string output) { throw new NotImplementedException(); }
        internal static RouteEntry DefaultRoute(List<RouteEntry> routes) { throw new NotImplementedException(); }
        internal static List<string> DefaultGateways(List<RouteEntry> routes) { throw new NotImplementedException(); }
        internal static List<RouteEntry> CoveringRoutes(IEnumerable<RouteEntry> routes, string ip) { throw new NotImplementedException(); }
        internal static List<RouteEntry> RangeRoutes(List<RouteEntry> routes) { throw new NotImplementedException(); }
        internal static bool CoversAddress(string remoteAddresses, string ip) { throw new NotImplementedException(); }
        internal static bool VpnName(string text) { throw new NotImplementedException(); }
    }
}
