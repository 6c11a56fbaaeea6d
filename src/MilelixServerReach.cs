/*
 * Server reach: the endpoints of the client's ID and relay servers, their TCP probes, the facts
 * gathered on failing addresses and the verdict on where the block lies.
 * Reads the client's log lines that name an ID server, as "... rendezvous ... server=host[:port]"
 * (or "server: host[:port]"), the output of Windows "tracert -d" and of "route print", and the
 * remote-address forms of Windows firewall rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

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
        /// <summary>
        /// Where the server came from: config, log, live or built-in.
        /// </summary>
        public string Source;
        /// <summary>
        /// The ID port whose NAT test (and online check) this endpoint is; 0 for any other.
        /// </summary>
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

        /// <summary>
        /// One line: "host:port (ip) Ok|ErrorName error  N ms".
        /// </summary>
        public string Detail
        {
            get
            {
                return Endpoint.Text + " (" + (Ip ?? "-") + ") " + (Ok ? "Ok" : (ErrorName ?? "Error") + (Error != 0 ? " " + Error.ToString(CultureInfo.InvariantCulture) : ""))
                    + "  " + Ms.ToString(CultureInfo.InvariantCulture) + " ms";
            }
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

        /// <summary>
        /// One line on how far the trace got: the target reached, the last router that answered,
        /// or a send that failed on this computer.
        /// </summary>
        public string Summary
        {
            get
            {
                string head = Tool + " " + Target + ": ";
                string tail = ", " + Hops.Count + " hops tried" + (TimedOut ? ", timed out" : "");
                TraceHop last = Hops.LastOrDefault(delegate(TraceHop h) { return h.Address != null; });
                if (last != null && last.Address == Target && !last.Unreachable) return head + "reached the target at hop " + last.Hop + tail;
                if (Hops.Any(delegate(TraceHop h) { return h.LocalFailure; })) return head + "could not send from this computer" + tail;
                if (last == null) return head + "no hop answered" + tail;
                return head + "last answer from " + last.Address + " at hop " + last.Hop + (last.Unreachable ? " (destination unreachable)" : "") + tail;
            }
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
        public string Destination;
        public string Mask;
        /// <summary>
        /// The next router's address, or the "On-link" word of the table.
        /// </summary>
        public string Gateway;
        /// <summary>
        /// The local IPv4 address of the interface; null for a persistent route.
        /// </summary>
        public string Interface;
        public int Metric;
        public bool Persistent;
        public string Text;
    }

    internal static class MilelixServerReach
    {
        private const int IdPort = 21116;
        private const int RelayPort = 21117;

        private static readonly Regex LogServer = new Regex(@"rendezvous.*?(?<![a-z])servers?\s*[=:]\s*[""'\[]?([a-z0-9.-]+(?::\d{1,5})?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Ipv4 = new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", RegexOptions.CultureInvariant);
        private static readonly Regex ActiveRoute = new Regex(@"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(.+?)\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\d+)\s*$", RegexOptions.CultureInvariant);
        private static readonly Regex PersistentRoute = new Regex(@"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\S+)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The endpoints to probe, without repeats and in this order: the option files' servers,
        /// the ID servers the logs name, then the live lists (the built-in ones where a live list
        /// did not arrive or is empty). An ID server gives its port (21116 unless "host:port" says
        /// otherwise) and the NAT-test port one below it; a relay gives 21117 unless it says.
        /// </summary>
        internal static List<ReachEndpoint> Endpoints(List<string> ids, List<string> relays, List<string> logLines, LiveServers live)
        {
            List<ReachEndpoint> list = new List<ReachEndpoint>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<IEnumerable<string>, bool, string> add = delegate(IEnumerable<string> hosts, bool id, string source)
            {
                // An option may hold several servers: "a,b" or "a b".
                foreach (string entry in hosts.SelectMany(delegate(string v) { return (v ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); }))
                {
                    string host = entry.Trim();
                    int port = id ? IdPort : RelayPort;
                    int colon = host.LastIndexOf(':');
                    int given;
                    if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out given) && given > 1 && given < 65536)
                    {
                        port = given;
                        host = host.Substring(0, colon);
                    }
                    var found = new List<ReachEndpoint> { new ReachEndpoint { Host = host, Port = port, Source = source } };
                    if (id) found.Add(new ReachEndpoint { Host = host, Port = port - 1, Source = source, AuxOf = port });
                    list.AddRange(found.Where(delegate(ReachEndpoint e) { return seen.Add(e.Text); }));
                }
            };
            add(ids, true, "config");
            add(relays, false, "config");
            add(logLines.Select(delegate(string line) { Match m = LogServer.Match(line); return m.Success ? m.Groups[1].Value : null; }), true, "log");
            bool liveIds = live != null && live.Rendezvous.Count > 0;
            bool liveRelays = live != null && live.Relays.Count > 0;
            add(liveIds ? live.Rendezvous : MilelixServers.BuiltInIds(), true, liveIds ? "live" : "built-in");
            add(liveRelays ? live.Relays : MilelixServers.BuiltInRelays(), false, liveRelays ? "live" : "built-in");
            return list;
        }

        /// <summary>
        /// The addresses whose every probe failed, in probe order; DNS failures have no address.
        /// </summary>
        internal static List<string> FailingAddresses(List<ReachProbe> probes)
        {
            return probes.Where(delegate(ReachProbe p) { return p.Ip != null; }).GroupBy(delegate(ReachProbe p) { return p.Ip; })
                .Where(delegate(IGrouping<string, ReachProbe> g) { return !g.Any(delegate(ReachProbe p) { return p.Ok; }); })
                .Select(delegate(IGrouping<string, ReachProbe> g) { return g.Key; }).ToList();
        }

        /// <summary>
        /// The failed probes of addresses where another port answers: a port filter, not a server
        /// out of reach.
        /// </summary>
        internal static List<ReachProbe> PortOnlyFailures(List<ReachProbe> probes)
        {
            return probes.Where(delegate(ReachProbe p)
            {
                return !p.Ok && p.Ip != null && probes.Any(delegate(ReachProbe o) { return o.Ok && o.Ip == p.Ip; });
            }).ToList();
        }

        /// <summary>
        /// The candidates that only the logs name: the client used them in the last day, but
        /// neither its option files nor the current server lists hold them any more, so their
        /// failure says nothing. Without a readable option file an address from the logs may still
        /// be the user's own server, so none is judged moved.
        /// </summary>
        internal static List<string> MovedAddresses(List<ReachProbe> probes, List<string> candidates, bool configRead)
        {
            if (!configRead) return new List<string>();
            return candidates.Where(delegate(string ip)
            {
                List<ReachProbe> mine = probes.Where(delegate(ReachProbe p) { return p.Ip == ip; }).ToList();
                return mine.Count > 0 && mine.All(delegate(ReachProbe p) { return p.Endpoint.Source == "log"; });
            }).ToList();
        }

        /// <summary>The row title for an address that only the logs name.</summary>
        internal static string MovedStage(string ip)
        {
            return "نشانی قدیمی سرور درسان " + ip;
        }

        /// <summary>The row finding for an address that only the logs name.</summary>
        internal static string MovedFinding(string ip)
        {
            return "نشانی " + ip + " فقط در لاگ‌های روز گذشتهٔ درسان‌دسک آمده و در تنظیمات و فهرست کنونی سرورهای درسان نیست؛ سرور جابه‌جا شده و وصل نشدن به آن اثری ندارد.";
        }

        /// <summary>
        /// Where the block of one failing address lies. Anything on this computer that turns the
        /// traffic away (a firewall block rule, a route covering the address, a default route
        /// through a VPN, a trace that could not even be sent) wins; otherwise the trace tells: a
        /// trace into the server's network puts the fault at the server, one that stops inside the
        /// local network (private or gateway hops) at the network, and one that stops at a public
        /// router at the provider, unless the reference trace, which reached its own target, never
        /// passed that router: then the trace had left the provider's common path, so the server's
        /// side drops it.
        /// </summary>
        internal static ReachVerdict Decide(ReachFacts facts)
        {
            int cause = LocalCause(facts);
            if (cause > 0)
            {
                string[] where = { null, "a Windows firewall block rule on this computer covers it", "a route on this computer covers it", "the default route goes through a VPN (" + facts.DefaultInterface + ")", "the trace could not be sent from this computer" };
                string[] steps = { null, "قانون مسدودکنندهٔ فایروال ویندوز را که این نشانی را می‌بندد غیرفعال یا حذف کنید.", "مسیر دستی این نشانی را (route delete) پاک کنید یا برنامه‌ای را که آن را گذاشته (معمولاً VPN) ببندید.", "VPN را خاموش کنید یا درسان‌دسک را از آن بیرون بگذارید (split tunneling) و دوباره آزمایش کنید.", "فایروال، آنتی‌ویروس یا VPN این رایانه را یک بار غیرفعال کنید و دوباره آزمایش کنید." };
                return new ReachVerdict { Place = BlockPlace.ThisPc, Where = where[cause], Steps = steps[cause] };
            }
            TraceResult trace = facts.Trace;
            TraceHop last = trace == null ? null : trace.Hops.LastOrDefault(delegate(TraceHop h) { return h.Address != null; });
            if (trace == null || trace.Hops.Count == 0)
                return new ReachVerdict { Place = BlockPlace.Unknown, Where = "no trace tells where it stops", Steps = "با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید؛ اگر آنجا وصل شد، مسدودی در شبکه یا اینترنت‌دهندهٔ این محل است." };
            if (last != null && SameNetwork(last.Address, facts.Ip))
                return new ReachVerdict { Place = BlockPlace.Server, Where = "the trace reaches the server's network (" + last.Address + "); the server does not accept the connection", Steps = "مسیر تا شبکهٔ سرور باز است و مشکل از سمت سرور است؛ روی این رایانه کاری لازم نیست." };
            if (last == null || IsLocal(last.Address, facts))
                return new ReachVerdict { Place = BlockPlace.Network, Where = "the trace stops inside the local network" + (last == null ? "" : " after " + last.Address), Steps = "مودم یا فایروال شبکهٔ محل این نشانی را بسته است؛ از مدیر شبکه بخواهید " + MilelixServers.OpenRule + " را باز کند، یا با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید." };
            TraceResult reference = facts.Reference;
            if (reference != null && reference.Hops.Any(delegate(TraceHop h) { return h.Address == reference.Target; })
                && !reference.Hops.Any(delegate(TraceHop h) { return h.Address == last.Address; }))
                return new ReachVerdict { Place = BlockPlace.Server, Where = "the trace left the provider's path (last answer " + last.Address + "); the server's side drops it", Steps = "مسیر از اینترنت‌دهنده گذشته و مشکل از سمت سرور است؛ روی این رایانه کاری لازم نیست." };
            return new ReachVerdict { Place = BlockPlace.Provider, Where = "the trace stops at the internet provider (" + last.Address + ")", Steps = "اینترنت‌دهنده این نشانی را نمی‌رساند؛ با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید و موضوع را به پشتیبانی اینترنت‌دهنده بگویید." };
        }

        /// <summary>
        /// 0 when nothing on this computer turns the address away, else 1 firewall rule, 2
        /// covering route, 3 default route through a VPN, 4 trace not sent.
        /// </summary>
        private static int LocalCause(ReachFacts f)
        {
            if (f.FirewallBlocks.Count > 0) return 1;
            if (f.CoveringRoutes.Count > 0) return 2;
            if (f.DefaultRouteViaVpn) return 3;
            if (f.Trace != null && f.Trace.Hops.Any(delegate(TraceHop h) { return h.LocalFailure; })) return 4;
            return 0;
        }

        /// <summary>The row title for one failing server address.</summary>
        internal static string Stage(string ip)
        {
            return "دسترسی به سرور درسان " + ip;
        }

        /// <summary>
        /// The row's finding: which ports failed, how many others work, and where the block lies.
        /// </summary>
        internal static string Finding(ReachFacts facts, ReachVerdict verdict)
        {
            string head = "سرور " + facts.Ip + " از این رایانه وصل نشد (" + ProbeText(facts.Probes) + ")"
                + (facts.WorkingEndpoints > 0 ? "، در حالی که " + facts.WorkingEndpoints + " مقصد دیگر وصل شد" : "") + "؛ ";
            TraceHop last = facts.Trace == null ? null : facts.Trace.Hops.LastOrDefault(delegate(TraceHop h) { return h.Address != null; });
            switch (verdict.Place)
            {
                case BlockPlace.ThisPc:
                    string[] causes = { "", "قانون فایروال ویندوز «" + string.Join("»، «", facts.FirewallBlocks.Select(delegate(ReachFirewallRule r) { return r.Name; }).ToArray()) + "» آن را می‌بندد",
                        "مسیر دستی " + string.Join("؛ ", facts.CoveringRoutes.Select(delegate(RouteEntry r) { return r.Text; }).ToArray()) + " آن را جای دیگری می‌فرستد",
                        "مسیر پیش‌فرض از VPN «" + facts.DefaultInterface + "» می‌گذرد", "ارسال بسته از همین رایانه ناموفق بود" };
                    return head + "مانع روی همین رایانه است: " + causes[LocalCause(facts)] + ".";
                case BlockPlace.Network:
                    return head + "ردیابی مسیر در شبکهٔ محل (مودم یا شبکهٔ داخلی) متوقف شد.";
                case BlockPlace.Provider:
                    return head + "ردیابی مسیر در شبکهٔ اینترنت‌دهنده" + (last == null ? "" : " (" + last.Address + ")") + " متوقف شد.";
                case BlockPlace.Server:
                    return head + "مسیر تا سمت سرور باز است؛ مشکل از سمت سرور است.";
                default:
                    return head + "محل مسدودی از این رایانه معلوم نشد.";
            }
        }

        /// <summary>
        /// The failed endpoints of a group with their errors, for a row.
        /// </summary>
        internal static string ProbeText(IEnumerable<ReachProbe> group)
        {
            return string.Join("، ", group.Select(delegate(ReachProbe p) { return p.Endpoint.Text + " " + (p.Ok ? "Ok" : p.ErrorName ?? "Error"); }).ToArray());
        }

        /// <summary>
        /// Reads "tracert -d" output: one hop per line that starts with its number. The last IPv4
        /// address on the line is the router; text after it ("reports: Destination host
        /// unreachable.") marks a router that refused the route; a line with neither an address
        /// nor a "*" is a send that failed on this computer ("General failure."). The message words
        /// differ by Windows language, so only these shapes are read.
        /// </summary>
        internal static TraceResult ParseTrace(string ip, string output)
        {
            TraceResult trace = new TraceResult { Target = ip, Tool = "tracert", Raw = output ?? "" };
            foreach (string line in trace.Raw.Split('\n'))
            {
                Match hop = Regex.Match(line, @"^\s*(\d{1,2})\s+(.*?)\s*$");
                if (!hop.Success) continue;
                string rest = hop.Groups[2].Value;
                MatchCollection addresses = Ipv4.Matches(rest);
                TraceHop h = new TraceHop { Hop = int.Parse(hop.Groups[1].Value, CultureInfo.InvariantCulture) };
                if (addresses.Count > 0)
                {
                    Match a = addresses[addresses.Count - 1];
                    h.Address = a.Value;
                    h.Unreachable = rest.Substring(a.Index + a.Length).Trim(' ', ']', '\r').Length > 0;
                    h.Answered = !h.Unreachable;
                }
                else
                {
                    h.LocalFailure = rest.IndexOf('*') < 0;
                }
                trace.Hops.Add(h);
            }
            return trace;
        }

        /// <summary>
        /// Reads "route print" output. An active route line holds destination, mask, gateway (an
        /// address or the table's "On-link" word, which Windows translates), interface address
        /// and metric; a persistent route line holds destination, mask, gateway and metric (or
        /// "Default").
        /// </summary>
        internal static List<RouteEntry> ParseRoutes(string output)
        {
            List<RouteEntry> routes = new List<RouteEntry>();
            foreach (string line in (output ?? "").Split('\n'))
            {
                Match m = ActiveRoute.Match(line);
                if (m.Success)
                {
                    routes.Add(new RouteEntry { Destination = m.Groups[1].Value, Mask = m.Groups[2].Value, Gateway = m.Groups[3].Value, Interface = m.Groups[4].Value,
                        Metric = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture), Text = Regex.Replace(line.Trim(), @"\s+", " ") });
                    continue;
                }
                m = PersistentRoute.Match(line);
                if (m.Success && !Ipv4.IsMatch(m.Groups[4].Value))
                {
                    int metric;
                    int.TryParse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out metric);
                    routes.Add(new RouteEntry { Destination = m.Groups[1].Value, Mask = m.Groups[2].Value, Gateway = m.Groups[3].Value, Metric = metric,
                        Persistent = true, Text = "persistent " + Regex.Replace(line.Trim(), @"\s+", " ") });
                }
            }
            return routes;
        }

        /// <summary>
        /// The active default route with the lowest metric, or null.
        /// </summary>
        internal static RouteEntry DefaultRoute(List<RouteEntry> routes)
        {
            return routes.Where(IsDefault).OrderBy(delegate(RouteEntry r) { return r.Metric; }).FirstOrDefault();
        }

        /// <summary>
        /// The gateways of the active default routes.
        /// </summary>
        internal static List<string> DefaultGateways(List<RouteEntry> routes)
        {
            uint ignored;
            return routes.Where(IsDefault).Select(delegate(RouteEntry r) { return r.Gateway; })
                .Where(delegate(string g) { return TryIp(g, out ignored); }).Distinct().ToList();
        }

        /// <summary>
        /// The routes other than the default one that hold the address, such as a VPN's split
        /// routes (0.0.0.0/1 and 128.0.0.0/1) or a manual route for a server.
        /// </summary>
        internal static List<RouteEntry> CoveringRoutes(IEnumerable<RouteEntry> routes, string ip)
        {
            uint target;
            if (!TryIp(ip, out target)) return new List<RouteEntry>();
            return routes.Where(delegate(RouteEntry r)
            {
                uint dest, mask;
                return TryIp(r.Destination, out dest) && TryIp(r.Mask, out mask) && mask != 0 && (target & mask) == (dest & mask);
            }).ToList();
        }

        /// <summary>
        /// The routes, active or persistent, that cover any built-in ID or relay server.
        /// </summary>
        internal static List<RouteEntry> RangeRoutes(List<RouteEntry> routes)
        {
            List<string> servers = MilelixServers.BuiltInIds().Concat(MilelixServers.BuiltInRelays()).ToList();
            return routes.Where(delegate(RouteEntry r)
            {
                return servers.Any(delegate(string ip) { return CoveringRoutes(new[] { r }, ip).Count > 0; });
            }).ToList();
        }

        /// <summary>
        /// Whether a firewall rule's remote addresses hold the address. The firewall lists them
        /// with commas, each as "*", a single address, "a/nn", "a/mask" or "a-b"; keywords such as
        /// LocalSubnet and IPv6 entries never hold a server's IPv4 address here.
        /// </summary>
        internal static bool CoversAddress(string remoteAddresses, string ip)
        {
            uint target;
            if (!TryIp(ip, out target)) return false;
            foreach (string raw in (remoteAddresses ?? "").Split(','))
            {
                string part = raw.Trim();
                int dash = part.IndexOf('-');
                int slash = part.IndexOf('/');
                uint low, high, mask;
                if (part == "*") return true;
                if (dash > 0)
                {
                    if (TryIp(part.Substring(0, dash), out low) && TryIp(part.Substring(dash + 1), out high) && target >= low && target <= high) return true;
                }
                else if (slash > 0)
                {
                    if (TryMask(part.Substring(slash + 1), out mask) && TryIp(part.Substring(0, slash), out low) && (target & mask) == (low & mask)) return true;
                }
                else if (TryIp(part, out low) && low == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether an adapter's name or description names a VPN or tunnel product.
        /// </summary>
        internal static bool VpnName(string text)
        {
            return Regex.IsMatch(text ?? "", @"vpn|wireguard|wintun|tap-win|openvpn|anyconnect|globalprotect|pangp|forti|zerotier|tailscale|hamachi|softether|nordlynx|cloudflare warp|psiphon|v2ray|sing-box|\btun\d*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>An active route to 0.0.0.0/0.</summary>
        private static bool IsDefault(RouteEntry r)
        {
            return !r.Persistent && r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0";
        }

        /// <summary>
        /// A hop of the local network: a private, link-local or loopback address, a default
        /// gateway or one of this computer's own addresses.
        /// </summary>
        private static bool IsLocal(string address, ReachFacts facts)
        {
            return Regex.IsMatch(address, @"^(10\.|127\.|192\.168\.|169\.254\.|172\.(1[6-9]|2\d|3[01])\.)")
                || facts.DefaultGateways.Contains(address) || facts.OwnAddresses.Contains(address);
        }

        /// <summary>
        /// The same /24 network as the server.
        /// </summary>
        private static bool SameNetwork(string address, string ip)
        {
            uint a, b;
            return TryIp(address, out a) && TryIp(ip, out b) && (a >> 8) == (b >> 8);
        }

        /// <summary>
        /// A mask written as a prefix length ("24") or dotted ("255.255.255.0").
        /// </summary>
        private static bool TryMask(string text, out uint mask)
        {
            int bits;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out bits)) return TryIp(text, out mask);
            mask = bits == 0 ? 0u : uint.MaxValue << (32 - Math.Min(bits, 32));
            return bits <= 32;
        }

        /// <summary>
        /// A dotted IPv4 address as a number, high octet first.
        /// </summary>
        internal static bool TryIp(string text, out uint value)
        {
            value = 0;
            string[] parts = (text ?? "").Trim().Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts)
            {
                byte octet;
                if (!byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out octet)) return false;
                value = (value << 8) | octet;
            }
            return true;
        }
    }
}
