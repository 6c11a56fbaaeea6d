/*
 * Server reach: the check against loopback listeners, the live lists' fetch, and the rules the
 * check rests on (endpoints, failing and moved addresses, firewall forms, route and trace output,
 * verdicts).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Exercises the server reach check end to end and the rules it rests on. The Reach helper
    /// swaps process-wide statics and XDG_CONFIG_HOME, opens plain TcpListeners, writes an option
    /// file, runs only TestServerReach and reads the evidence file. Its finally block puts every
    /// saved value back, even when the check throws. The remaining tests call the pure rule methods
    /// of MilelixServerReach and MilelixLocalFilter directly, with hand-built probes, route tables,
    /// traces and facts.
    /// </summary>
    public sealed class ServerReachTests
    {
        /// <summary>
        /// The summary row's title: tests find that row through Harness.Row, and a null lookup
        /// means the check produced no summary.
        /// </summary>
        private const string Title = "دسترسی به سرورهای درسان‌دسک";

        // Runs TestServerReach with 203.0.113.N aimed at map(N), listeners on the "ip:port" given, no
        // live lists and the user's folders, with the option file config, in a temp folder.
        private static DiagnosticRun Reach(Func<int, string> map, string config, out string evidence, params string[] open)
        {
            // The old values are saved before anything changes because these settings are static
            // and shared by the whole process; finally restores them.
            var oldMap = MilelixNetworkSettings.AddressMap;
            string oldUrl = MilelixServers.ListUrl, oldRoot = DiagnosticEngine.DefaultReportsRoot, oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Each entry is split at its colon into address and port. Listeners are only created
            // here and started inside try, so a start that fails still reaches the Stop calls.
            var listeners = open.Select(e => new TcpListener(IPAddress.Parse(e.Split(':')[0]), int.Parse(e.Split(':')[1]))).ToList();
            string temp = Harness.TempFolder();
            try
            {
                listeners.ForEach(l => l.Start());
                MilelixNetworkSettings.AddressMap = Enumerable.Range(1, 14).ToDictionary(i => "203.0.113." + i, map);
                // Nothing listens on port 1, so the live list fetch yields nothing and only the
                // config, log and built-in sources remain.
                MilelixServers.ListUrl = "http://127.0.0.1:1/servers";
                DiagnosticEngine.DefaultReportsRoot = temp;
                // XDG_CONFIG_HOME points at the temp folder, so the check reads the option file
                // written below instead of the user's own.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
                string folder = Directory.CreateDirectory(Path.Combine(temp, "MilelixDesk", "config")).FullName;
                File.WriteAllText(Path.Combine(folder, "MilelixDesk2.toml"), config);
                DiagnosticRun run = Harness.Checks(new DiagnosticEngine(1), "TestServerReach");
                // The run folder lies under temp because DefaultReportsRoot was set to it above.
                evidence = File.ReadAllText(Path.Combine(run.RunFolder, DiagnosticEngine.ReachEvidenceFile));
                return run;
            }
            finally
            {
                listeners.ForEach(l => l.Stop());
                MilelixNetworkSettings.AddressMap = oldMap;
                MilelixServers.ListUrl = oldUrl;
                DiagnosticEngine.DefaultReportsRoot = oldRoot;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            }
        }

        [Fact]
        public void AllServersConnectingGiveSummaryRowAndEvidence()
        {
            string evidence;
            // Every mapped host but the fourteenth lands on one address with listeners on 21115,
            // 21116 and 21117. relay-server names that same address, so its 21117 also appears as
            // a config endpoint.
            DiagnosticRun run = Reach(n => n == 14 ? "127.0.5.9" : "127.0.5.2", "[options]\nrelay-server = '127.0.5.2'\n", out evidence,
                "127.0.5.2:21115", "127.0.5.2:21116", "127.0.5.2:21117");
            DiagnosticResult row = Harness.Row(run, Title);
            // The plain listeners never answer the protocol exchange, so the summary tells that
            // the replies are lost (the Ok summary with the stand-in is in ReplyProbeTests).
            Assert.Equal(DiagnosticLevel.Info, row.Level);
            // Thirteen mapped addresses collapse onto one host with three listening ports, and the
            // finding speaks of three destinations.
            Assert.Contains("همهٔ 3 مقصد", row.Finding);
            Assert.Contains("127.0.5.2:21115 (127.0.5.2) Ok", evidence);
            Assert.Contains("NAT test / online check of 21116", evidence);
            // Single() requires exactly one evidence line tagged [config], the one from
            // relay-server.
            Assert.Contains("127.0.5.2:21117 (127.0.5.2) Ok", evidence.Split('\n').Single(l => l.Contains("[config]")));
        }

        [Fact]
        public void SilentServerAndClosedPortGiveTheirOwnRows()
        {
            string evidence;
            // Host 1 goes to an address that listens only on 21116, host 2 to one with no
            // listener, host 14 elsewhere, and the rest to the fully open address.
            DiagnosticRun run = Reach(n => n == 1 ? "127.0.5.4" : n == 2 ? "127.0.5.3" : n == 14 ? "127.0.5.9" : "127.0.5.2", "", out evidence,
                "127.0.5.2:21115", "127.0.5.2:21116", "127.0.5.2:21117", "127.0.5.4:21116");
            Assert.NotNull(Harness.Row(run, MilelixServerReach.Stage("127.0.5.3")));
            // The half-open address gets a Warning row of its own that names its closed 21115
            // port.
            DiagnosticResult portOnly = Harness.Row(run, MilelixServerReach.Stage("127.0.5.4"));
            Assert.Equal(DiagnosticLevel.Warning, portOnly.Level);
            Assert.Contains("127.0.5.4:21115", portOnly.Finding);
            Assert.Contains("آزمون NAT", portOnly.Finding);
            // Once some address fails, the check writes per-address rows and no summary row.
            Assert.Null(Harness.Row(run, Title));
            // The four working endpoints are the three ports of the open address plus 21116 of the
            // half-open one.
            Assert.Contains("== 127.0.5.3 fails while 4 other endpoints work ==", evidence);
        }

        [Fact]
        public void NoServerAnsweringGivesErrorRow()
        {
            string evidence;
            // Every mapped host lands on an address with no listener, so nothing connects and the
            // evidence gains the local filtering section.
            DiagnosticRun run = Reach(n => n == 14 ? "127.0.5.9" : "127.0.5.3", "", out evidence);
            DiagnosticResult row = Harness.Row(run, Title);
            Assert.Equal(DiagnosticLevel.Error, row.Level);
            Assert.Contains("هیچ‌یک از 3 مقصد", row.Finding);
            Assert.Contains("== filtering on this computer ==", evidence);
        }

        [Fact]
        public void FetchLiveGivesNullWhenNothingServesInTime()
        {
            string old = MilelixServers.ListUrl;
            var silent = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                MilelixServers.ListUrl = "http://127.0.0.1:1/servers";
                // A refused connection has to return null well within the 2000 ms budget.
                Assert.Null(MilelixServers.FetchLive(2000));
                silent.Start();
                // Port 0 let the OS pick a free port, read back after Start. The listener never
                // accepts, so the request connects and then waits for an answer that never comes.
                MilelixServers.ListUrl = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/servers";
                Stopwatch clock = Stopwatch.StartNew();
                Assert.Null(MilelixServers.FetchLive(500));
                // FetchLive(500) has to give up on its own budget; the 3000 ms bound leaves slack
                // for a slow machine.
                Assert.InRange(clock.ElapsedMilliseconds, 0, 3000);
            }
            finally
            {
                silent.Stop();
                MilelixServers.ListUrl = old;
            }
        }

        [Fact]
        public void EndpointsMergeSourcesWithPortsAndFallBackToBuiltIn()
        {
            var live = new LiveServers { Rendezvous = { "198.51.100.1:21200", "198.51.100.4" } };
            List<ReachEndpoint> list = MilelixServerReach.Endpoints(new List<string> { "198.51.100.1:21200" }, new List<string> { "198.51.100.2" },
                new List<string> { "WARN [rendezvous-health] tcp_connect_failed server=198.51.100.3:21116", "[x] INFO server=198.51.100.9" }, live);
            // A port P endpoint adds an extra entry on P-1 whose AuxOf is P, so 21200 brings 21199
            // and 21116 brings 21115, while 21117 brings none. A bare config host gets 21117 and a
            // bare log or live host 21116. The live copy of the config endpoint is not listed
            // twice. Sources come in the order config, log, live, built-in.
            Assert.Equal(new[] { "198.51.100.1:21200/config/0", "198.51.100.1:21199/config/21200", "198.51.100.2:21117/config/0", "198.51.100.3:21116/log/0",
                "198.51.100.3:21115/log/21116", "198.51.100.4:21116/live/0", "198.51.100.4:21115/live/21116", MilelixNetworkSettings.Address("203.0.113.7") + ":21117/built-in/0" },
                list.Take(8).Select(e => e.Text + "/" + e.Source + "/" + e.AuxOf));
            Assert.Equal(8 + 5, list.Count);
            List<ReachEndpoint> builtIn = MilelixServerReach.Endpoints(new List<string>(), new List<string>(), new List<string>(), null);
            // With every source empty and null for the live list, the count is written as 10*2+6,
            // which gives 26 endpoints over 13 distinct hosts.
            Assert.Equal(10 * 2 + 6, builtIn.Count);
            Assert.Equal(13, builtIn.Select(e => e.Host).Distinct().Count());
        }

        private static ReachProbe Probe(string ip, int port, bool ok, string source = "built-in")
        {
            // Ip and Host are the same, and only a failed probe carries an error name.
            return new ReachProbe { Ip = ip, Ok = ok, ErrorName = ok ? null : "TimedOut", Endpoint = new ReachEndpoint { Host = ip, Port = port, Source = source } };
        }

        [Fact]
        public void FailingPortOnlyAndMovedAddresses()
        {
            var probes = new List<ReachProbe>
            {
                Probe("10.0.0.1", 21116, true), Probe("10.0.0.1", 21115, false), Probe("10.0.0.2", 21116, false), Probe("10.0.0.2", 21115, false),
                Probe("10.0.0.3", 21116, false, "log"), Probe("10.0.0.4", 21116, false, "log"), Probe("10.0.0.4", 21117, false, "built-in"),
                new ReachProbe { DnsFailed = true, Endpoint = new ReachEndpoint { Host = "gone.invalid", Port = 21116 } }
            };
            // An address counts as failing only when all its probes fail. The first address has
            // one success, so it is left out, and the DNS failure has no address to list.
            List<string> failing = MilelixServerReach.FailingAddresses(probes);
            Assert.Equal(new[] { "10.0.0.2", "10.0.0.3", "10.0.0.4" }, failing);
            // The first address's failed 21115 beside its working 21116 is the one port-only
            // failure.
            Assert.Equal("10.0.0.1:21115", MilelixServerReach.PortOnlyFailures(probes).Single().Endpoint.Text);
            // With the flag true, only the address whose probes all come from the log counts as
            // moved. The fourth also has a built-in probe and is left out; with false, none are.
            Assert.Equal(new[] { "10.0.0.3" }, MilelixServerReach.MovedAddresses(probes, failing, true));
            Assert.Empty(MilelixServerReach.MovedAddresses(probes, failing, false));
        }

        [Theory]
        [InlineData("203.0.113.5", "203.0.113.5", true)]
        [InlineData("203.0.113.5/255.255.255.255", "203.0.113.5", true)]
        [InlineData("203.0.113.0/24", "203.0.113.200", true)]
        [InlineData("203.0.113.0/25", "203.0.113.200", false)]
        [InlineData("203.0.113.1-203.0.113.9", "203.0.113.9", true)]
        [InlineData("203.0.113.6-203.0.113.9", "203.0.113.5", false)]
        [InlineData("LocalSubnet,fe80::/64,10.0.0.1,203.0.113.4/30", "203.0.113.5", true)]
        public void FirewallAddressForms(string remote, string ip, bool covered)
        {
            // Worked cases: /24 covers .0 to .255 and so .200, while /25 stops at .127. A range
            // includes its end. In a comma list one match suffices: /30 on .4 spans .4 to .7 and
            // so holds .5, whatever the LocalSubnet and IPv6 entries do.
            Assert.Equal(covered, MilelixServerReach.CoversAddress(remote, ip));
        }

        [Fact]
        public void RoutePrintGivesDefaultCoveringAndRangeRoutes()
        {
            string output = "Network Destination        Netmask          Gateway       Interface  Metric\r\n"
                + "          0.0.0.0          0.0.0.0      192.168.1.1    192.168.1.10     35\r\n"
                + "          0.0.0.0          0.0.0.0         10.8.0.1       10.8.0.6     25\r\n"
                + "          0.0.0.0        128.0.0.0         10.8.0.1       10.8.0.6      5\r\n"
                + "      192.168.1.0    255.255.255.0         On-link      192.168.1.10    281\r\n"
                + "===\r\nPersistent Routes:\r\n  Network Address          Netmask  Gateway Address  Metric\r\n"
                + "      " + MilelixNetworkSettings.Address("203.0.113.7") + "    255.255.255.255      192.168.1.1  Default\r\n";
            List<RouteEntry> routes = MilelixServerReach.ParseRoutes(output);
            // Four active rows plus the single persistent row give five entries; header and
            // separator lines add none.
            Assert.Equal(5, routes.Count);
            Assert.Equal("10.8.0.6", MilelixServerReach.DefaultRoute(routes).Interface);
            Assert.Equal(new[] { "192.168.1.1", "10.8.0.1" }, MilelixServerReach.DefaultGateways(routes));
            Assert.Equal("0.0.0.0 128.0.0.0 10.8.0.1 10.8.0.6 5", MilelixServerReach.CoveringRoutes(routes.Where(r => !r.Persistent), "99.1.1.1").Single().Text);
            // Above 127 nothing covers: the half-space row stops there, and the local subnet and
            // persistent host route match other addresses.
            Assert.Empty(MilelixServerReach.CoveringRoutes(routes, "200.1.1.1"));
            List<RouteEntry> ranges = MilelixServerReach.RangeRoutes(routes);
            Assert.Contains(ranges, r => r.Persistent);
            // The persistent host route counts as a range route, while the on-link local subnet
            // does not.
            Assert.DoesNotContain(ranges, r => r.Destination == "192.168.1.0");
        }

        [Fact]
        public void TracertOutputGivesHopsAndSummary()
        {
            TraceResult trace = MilelixServerReach.ParseTrace("203.0.113.5", "\r\nTracing route to 203.0.113.5 over a maximum of 15 hops\r\n\r\n"
                + "  1    <1 ms    <1 ms    <1 ms  192.168.1.1\r\n  2     *        *        *     Request timed out.\r\n"
                + "  3     9 ms     8 ms     9 ms  62.1.1.1\r\n  4    62.1.1.2  reports: Destination net unreachable.\r\n\r\nTrace complete.\r\n");
            // A "reports: Destination net unreachable" line counts as an unanswered hop marked
            // Unreachable, and the summary names the address that reported it.
            Assert.Equal(new[] { 1, 2, 3, 4 }, trace.Hops.Select(h => h.Hop));
            Assert.Equal(new[] { true, false, true, false }, trace.Hops.Select(h => h.Answered));
            Assert.True(trace.Hops[3].Unreachable);
            Assert.Contains("last answer from 62.1.1.2 at hop 4 (destination unreachable)", trace.Summary);
            TraceResult failed = MilelixServerReach.ParseTrace("203.0.113.5", "Tracing route to 203.0.113.5\r\n  1     General failure.\r\n");
            // "General failure." on hop 1 marks a local send failure and not a timeout.
            Assert.True(failed.Hops.Single().LocalFailure);
            Assert.Contains("could not send", failed.Summary);
        }

        private static TraceResult Trace(string target, string hops)
        {
            var trace = new TraceResult { Target = target, Tool = "tracert" };
            int n = 0;
            // Each space-separated token is one hop: "*" is a timeout, "!" a local send failure,
            // and any other token the address that answered.
            foreach (string a in hops.Split(' '))
                trace.Hops.Add(new TraceHop { Hop = ++n, Address = a == "*" || a == "!" ? null : a, Answered = a != "*" && a != "!", LocalFailure = a == "!" });
            return trace;
        }

        [Theory]
        [InlineData("rule", "192.168.1.1 203.0.113.5", null, "ThisPc", "قانون فایروال ویندوز «x»")]
        [InlineData("vpn", "192.168.1.1 203.0.113.5", null, "ThisPc", "مسیر پیش‌فرض از VPN")]
        [InlineData("", "!", null, "ThisPc", "ارسال بسته از همین رایانه ناموفق بود")]
        [InlineData("", "192.168.1.1 62.1.1.1 203.0.113.5", null, "Server", "مشکل از سمت سرور است")]
        [InlineData("", "192.168.1.1 * *", "192.168.1.1 62.1.1.1 198.51.100.14", "Network", "شبکهٔ محل")]
        [InlineData("", "192.168.1.1 62.1.1.1 * *", "192.168.1.1 62.1.1.1 198.51.100.14", "Provider", "شبکهٔ اینترنت‌دهنده (62.1.1.1)")]
        [InlineData("", "192.168.1.1 62.1.1.1 * *", null, "Provider", "شبکهٔ اینترنت‌دهنده (62.1.1.1)")]
        [InlineData("", "192.168.1.1 62.1.1.1 80.2.2.2 * *", "192.168.1.1 62.1.1.1 198.51.100.14", "Server", "مشکل از سمت سرور است")]
        [InlineData("", null, null, "Unknown", "محل مسدودی از این رایانه معلوم نشد")]
        public void DecidePlacesTheBlock(string local, string hops, string reference, string place, string said)
        {
            // The first hop matches the listed default gateway. The Theory covers a firewall rule
            // whose /24 holds the target and a VPN default route, both pointing at ThisPc, as does
            // a local send failure. A trace that reaches the target gives Server. One that dies
            // after the gateway while the reference passes it gives Network. One that dies after
            // the first outside hop gives Provider, with or without a reference. A silence past a
            // further hop gives Server again, and no trace gives Unknown.
            var facts = new ReachFacts { Ip = "203.0.113.5", DefaultRouteViaVpn = local == "vpn", DefaultGateways = { "192.168.1.1" },
                Trace = hops == null ? null : Trace("203.0.113.5", hops), Reference = reference == null ? null : Trace("198.51.100.14", reference) };
            if (local == "rule") facts.FirewallBlocks.Add(new ReachFirewallRule { Name = "x", RemoteAddresses = "203.0.113.0/24" });
            ReachVerdict verdict = MilelixServerReach.Decide(facts);
            Assert.Equal(place, verdict.Place.ToString());
            Assert.Contains(said, MilelixServerReach.Finding(facts, verdict));
        }

        [Theory]
        [InlineData(true, "TimedOut", null, false, "None")]
        [InlineData(false, "ConnectionRefused", false, true, "ThisPc")]
        [InlineData(false, "ConnectionRefused", true, false, "Network")]
        [InlineData(false, "TimedOut", false, false, "Provider")]
        [InlineData(false, "ConnectionRefused", false, false, "None")]
        public void ClassifyLocatesABlockOfAllServers(bool oneOk, string error, bool? https, bool suspect, string block)
        {
            var probes = new List<ReachProbe> { Probe("10.0.0.1", 21116, oneOk), Probe("10.0.0.2", 21116, false) };
            // Only failed probes carry the case's error, so a case with one success keeps that
            // probe clean.
            probes.ForEach(p => p.ErrorName = p.Ok ? null : error);
            var local = new LocalFilterFacts { Https = https };
            if (suspect) local.Suspects.Add("openvpn (process)");
            // Cases: one success gives None. All refused, HTTPS down and a suspect process give
            // ThisPc, while refused with HTTPS working gives Network. All timed out with HTTPS
            // down gives Provider. Refused with HTTPS down and no suspect gives None.
            Assert.Equal(block, MilelixLocalFilter.Classify(probes, https, local).ToString());
        }
    }
}
