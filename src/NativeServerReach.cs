/*
 * Gathers reachability evidence for the app's ID and relay servers and turns it into a text
 * report. AppEndpoints builds the endpoint list from the stored config files, log files from the
 * last 24 hours and the live server lists, ProbeAll connects to each endpoint over TCP in
 * parallel, and Snapshot ties these steps together. For failing addresses, Collect runs route
 * traces and WMI/firewall queries in parallel, then merges them with route, VPN, local address and
 * proxy facts into one ReachFacts per address. EvidenceText renders a finished ReachSnapshot,
 * asking MilelixServerReach.Decide for a verdict per failing address, so Snapshot must run before
 * it.
 */
namespace PrilaVia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    internal static class NativeServerReach
    {
    /// <summary>
    /// Returns the full path of a tool in the Windows system directory.
    /// </summary>
    internal static string System32(string file)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string sys = Path.Combine(windows, "Sysnative", file);
        // A 32-bit process on 64-bit Windows is redirected away from the real system directory,
        // and the Sysnative alias reaches it, so 64-bit tools run; on any other combination, or
        // when the alias is absent, the plain system directory is used.
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && File.Exists(sys)) return sys;
        return Path.Combine(Environment.SystemDirectory, file);
    }

    /// <summary>
    /// Collects configured ID and relay hosts, then lets MilelixServerReach.Endpoints merge them
    /// with log-derived entries and live lists; configRead reports whether at least one config file
    /// decoded.
    /// </summary>
    internal static List<ReachEndpoint> AppEndpoints(Action<string> log, out bool configRead)
    {
        List<string> ids = new List<string>();
        List<string> relays = new List<string>();
        configRead = false;
        try
        {
            byte[] machineKey = MilelixAppConfig.MachineKey();
            // Service locations sort first (0 before 1), and OrderBy keeps the original order
            // among equals, so service values lead the ids and relays lists.
            foreach (AppConfigLocation location in MilelixAppConfig.SystemLocations().OrderBy(delegate(AppConfigLocation l)
            {
                return l.Service ? 0 : 1;
            }))
            {
                try
                {
                    bool secured;
                    string text = MilelixAppConfig.Decode(File.ReadAllBytes(location.Path), machineKey, out secured);
                    // Set as soon as one file decodes, even when it holds none of the options
                    // below.
                    configRead = true;
                    // Both option names feed the same ID list, so one file can add two entries.
                    foreach (string name in new string[] { "custom-rendezvous-server", "rendezvous-servers" })
                    {
                        string v = MilelixAppConfig.GetOption(text, name);
                        if (!string.IsNullOrWhiteSpace(v)) ids.Add(v);
                    }
                    string rv = MilelixAppConfig.GetOption(text, "relay-server");
                    if (!string.IsNullOrWhiteSpace(rv)) relays.Add(rv);
                }
                catch (Exception ex) { log("Reach: config " + location.Label + " unreadable: " + ex.GetBaseException().Message); }
            }
        }
        catch (Exception ex) { log("Reach: config key unreadable: " + ex.GetBaseException().Message); }

        // Stays empty when the log folder or its lines cannot be read; that failure is not logged.
        List<string> logLines = new List<string>();
        try
        {
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
            List<FileInfo> logFiles = DiagnosticEngine.AllLogFiles(logFolder);
            logLines = MilelixWrongCard.ReadLines(logFiles, DateTime.Now.AddHours(-24), 1024 * 1024);
        }
        catch (Exception) { }

        // The result is null when the lists were not fetched within the 4000 ms limit, and null is
        // passed to Endpoints as is.
        LiveServers live = MilelixServers.FetchLive(4000);
        log("Reach: live server lists " + (live == null ? "not reached (built-in lists used)" : live.Rendezvous.Count + " ID + " + live.Relays.Count + " relay"));
        List<ReachEndpoint> list = MilelixServerReach.Endpoints(ids, relays, logLines, live);
        log("Reach: " + list.Count + " endpoints (" + string.Join(", ", list.Select(delegate(ReachEndpoint e) { return e.Text + "/" + e.Source; }).ToArray()) + ")");
        return list;
    }

    /// <summary>
    /// Resolves the host when needed and tries one IPv4 TCP connect; the returned probe always
    /// carries Ms, and Ok is true only after EndConnect succeeds.
    /// </summary>
    internal static ReachProbe Tcp(ReachEndpoint endpoint, int timeoutMs)
    {
        ReachProbe probe = new ReachProbe { Endpoint = endpoint };
        Stopwatch clock = Stopwatch.StartNew();
        IPAddress ip;
        // A literal IP address skips DNS entirely.
        if (!IPAddress.TryParse(endpoint.Host, out ip))
        {
            try
            {
                // Only the first IPv4 address is tried, so a host with IPv6 addresses only ends up
                // as a DNS failure.
                ip = Dns.GetHostAddresses(endpoint.Host).FirstOrDefault(delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; });
            }
            catch (Exception) { ip = null; }
            if (ip == null)
            {
                probe.DnsFailed = true;
                probe.ErrorName = "DNS";
                // On DNS failure Ip stays unset and Ms covers only the lookup time.
                probe.Ms = clock.ElapsedMilliseconds;
                return probe;
            }
        }
        probe.Ip = ip.ToString();
        using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            try
            {
                IAsyncResult result = socket.BeginConnect(new IPEndPoint(ip, endpoint.Port), null, null);
                // A connect still pending after timeoutMs is recorded as error 10060 named
                // TimedOut; the using block then disposes the socket.
                if (!result.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    probe.Error = 10060;
                    probe.ErrorName = "TimedOut";
                }
                else
                {
                    // A refused or failed connect throws here and is caught below with the
                    // socket's native code and name.
                    socket.EndConnect(result);
                    probe.Ok = true;
                }
            }
            catch (SocketException ex) { probe.Error = ex.NativeErrorCode; probe.ErrorName = ex.SocketErrorCode.ToString(); }
            catch (Exception ex) { probe.Error = -1; probe.ErrorName = ex.GetBaseException().GetType().Name; }
        }
        // Elapsed time includes DNS resolution as well as the connect attempt.
        probe.Ms = clock.ElapsedMilliseconds;
        return probe;
    }

    /// <summary>
    /// Writing into a pre-sized array by index keeps results in the same order as the endpoints,
    /// whatever order the probes finish in.
    /// </summary>
    internal static List<ReachProbe> ProbeAll(IList<ReachEndpoint> endpoints)
    {
        ReachProbe[] results = new ReachProbe[endpoints.Count];
        // At most 24 probes run at once, each with a 4000 ms connect limit.
        Parallel.For(0, endpoints.Count, new ParallelOptions { MaxDegreeOfParallelism = 24 },
            delegate(int i) { results[i] = Tcp(endpoints[i], 4000); });
        return results.ToList();
    }

    /// <summary>
    /// Runs a command and returns whatever stdout and stderr it printed, even when it had to be
    /// killed on timeout.
    /// </summary>
    internal static CommandResult RunPartial(string file, string arguments, int timeoutMs)
    {
        StringBuilder output = new StringBuilder();
        using (Process process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Both streams share one buffer, so lines interleave in arrival order; the lock is
            // needed because the handlers run on other threads.
            DataReceivedEventHandler onData = delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += onData;
            process.ErrorDataReceived += onData;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            bool finished = process.WaitForExit(timeoutMs);
            if (!finished)
            {
                // After a timeout the process is killed and given 2 s to exit; lines already read
                // stay in the result.
                try { process.Kill(); } catch (Exception) { }
                try { process.WaitForExit(2000); } catch (Exception) { }
            }
            else
            {
                // The wait without a timeout also waits for the redirected streams to reach their
                // end, so no trailing lines are lost.
                process.WaitForExit();
            }
            // ExitCode is -1 whenever the run timed out, since no real exit code exists then.
            lock (output) return new CommandResult { ExitCode = finished ? process.ExitCode : -1, Output = output.ToString(), TimedOut = !finished };
        }
    }

    /// <summary>
    /// Prefers tracert and falls back to a ping-based trace when tracert is absent, throws, or
    /// yields no hops without timing out.
    /// </summary>
    internal static TraceResult Trace(string ip, int budgetMs)
    {
        string tracert = System32("tracert.exe");
        if (File.Exists(tracert))
        {
            try
            {
                // -d skips name lookups, -h 15 caps hops and -w 800 waits 800 ms per reply, all
                // within budgetMs overall.
                CommandResult res = RunPartial(tracert, "-d -h 15 -w 800 " + ip, budgetMs);
                TraceResult trace = MilelixServerReach.ParseTrace(ip, res.Output);
                trace.TimedOut = res.TimedOut;
                // A timed-out run is returned even with zero hops, so the fallback never spends a
                // second budget.
                if (trace.Hops.Count > 0 || res.TimedOut) return trace;
            }
            catch (Exception) { }
        }
        return PingTrace(ip, budgetMs);
    }

    /// <summary>
    /// Sends one echo per TTL from 1 to 15 and records which router answered each hop.
    /// </summary>
    internal static TraceResult PingTrace(string ip, int budgetMs)
    {
        TraceResult trace = new TraceResult { Target = ip, Tool = "ping-ttl" };
        Stopwatch clock = Stopwatch.StartNew();
        StringBuilder raw = new StringBuilder();
        using (Ping ping = new Ping())
        {
            for (int hop = 1; hop <= 15; hop++)
            {
                // Each send may wait 800 ms, so the loop stops when under 900 ms of budget remain;
                // with 23500 it stops once 22600 ms have passed.
                if (clock.ElapsedMilliseconds > budgetMs - 900) { trace.TimedOut = true; break; }
                TraceHop h = new TraceHop { Hop = hop };
                try
                {
                    // The TTL equals the hop number, the payload is 32 zero bytes and
                    // fragmentation is disallowed.
                    PingReply reply = ping.Send(ip, 800, new byte[32], new PingOptions(hop, true));
                    string addr = reply.Address == null ? null : reply.Address.ToString();
                    if (addr == "0.0.0.0") addr = null;
                    raw.AppendLine(hop + " " + reply.Status + " " + (addr ?? "*"));
                    // A hop counts as answered only with a real address and a TtlExpired or
                    // Success status.
                    h.Address = addr; h.Answered = (addr != null && (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.Success));
                    // Any destination-unreachable status marks the hop unreachable only when a
                    // router supplied its address.
                    if (reply.Status == IPStatus.DestinationHostUnreachable || reply.Status == IPStatus.DestinationNetworkUnreachable
                        || reply.Status == IPStatus.DestinationPortUnreachable || reply.Status == IPStatus.DestinationProtocolUnreachable
                        || reply.Status == IPStatus.DestinationUnreachable) h.Unreachable = (addr != null);
                    trace.Hops.Add(h);
                    // Timeouts move on to the next hop; reaching the target or an unreachable
                    // reply ends the trace.
                    if (reply.Status == IPStatus.Success || h.Unreachable) break;
                }
                catch (PingException ex)
                {
                    // A PingException means the local send itself failed, so the hop is flagged
                    // and tracing stops.
                    h.LocalFailure = true;
                    trace.Hops.Add(h);
                    raw.AppendLine(hop + " " + ex.GetBaseException().Message);
                    break;
                }
            }
        }
        trace.Raw = raw.ToString();
        return trace;
    }

    /// <summary>
    /// Lists distinct IPv4 addresses of every interface, including down and loopback ones; on an
    /// error it returns what was gathered so far.
    /// </summary>
    internal static List<string> OwnAddresses()
    {
        List<string> list = new List<string>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) list.Add(u.Address.ToString());
                }
            }
        }
        catch (Exception) { }
        return list.Distinct().ToList();
    }

    /// <summary>
    /// Lists up, non-loopback adapters that look like tunnels; defaultInterface is an IPv4 address,
    /// and the adapter holding it becomes defaultName.
    /// </summary>
    internal static List<string> VpnAdapters(string defaultInterface, out bool defaultViaVpn, out string defaultName)
    {
        List<string> found = new List<string>();
        defaultViaVpn = false;
        defaultName = null;
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                bool isDefault = false;
                try
                {
                    if (defaultInterface != null)
                        isDefault = nic.GetIPProperties().UnicastAddresses.Any(delegate(UnicastIPAddressInformation u) { return u.Address.ToString() == defaultInterface; });
                }
                catch (Exception) { }
                // Set for the default adapter whether or not it is a tunnel; if several adapters
                // hold that address, the last one wins.
                if (isDefault) defaultName = nic.Name + " (" + nic.Description + ")";
                // PPP adapters, adapters whose name or description VpnName accepts, and Tunnel
                // adapters other than Teredo, ISATAP or 6to4 count as VPN.
                bool tunnel = nic.NetworkInterfaceType == NetworkInterfaceType.Ppp
                    || MilelixServerReach.VpnName(nic.Name + " " + nic.Description)
                    || (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel && !Regex.IsMatch((nic.Description ?? "").ToLowerInvariant(), "teredo|isatap|6to4"));
                if (tunnel)
                {
                    found.Add(nic.Name + " (" + nic.Description + ")");
                    if (isDefault) defaultViaVpn = true;
                }
            }
        }
        catch (Exception) { }
        return found;
    }

    /// <summary>
    /// Queries the Security Center WMI namespace for third-party antivirus and firewall names.
    /// </summary>
    internal static List<string> SecurityProducts(Action<string> log)
    {
        List<string> names = new List<string>();
        // Each class is queried separately, so a failure on one still leaves the other's names.
        foreach (string cls in new string[] { "AntiVirusProduct", "FirewallProduct" })
        {
            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM " + cls))
                {
                    search.Options.Timeout = TimeSpan.FromSeconds(6);
                    foreach (ManagementObject o in search.Get())
                    {
                        using (o)
                        {
                            string name = Convert.ToString(o["displayName"]);
                            // The built-in Defender and Windows Firewall entries are left out, so
                            // only other products are reported.
                            if (!string.IsNullOrWhiteSpace(name) && !Regex.IsMatch(name, "windows defender|microsoft defender|windows firewall", RegexOptions.IgnoreCase))
                                names.Add(name.Trim());
                        }
                    }
                }
            }
            catch (Exception ex) { log("Reach: SecurityCenter2 " + cls + ": " + ex.GetBaseException().Message); }
        }
        // Products listed under both classes appear once, compared case-insensitively.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Describes the current user's manual proxy and PAC settings, with any credentials removed.
    /// </summary>
    internal static string ProxyText()
    {
        List<string> found = new List<string>();
        try
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (k != null)
                {
                    bool enabled = Convert.ToInt32(k.GetValue("ProxyEnable", 0), CultureInfo.InvariantCulture) == 1;
                    string server = Convert.ToString(k.GetValue("ProxyServer", ""), CultureInfo.InvariantCulture);
                    string pac = Convert.ToString(k.GetValue("AutoConfigURL", ""), CultureInfo.InvariantCulture);
                    // Removes user-info before '@' in each entry, e.g. "http=user:pw@host:8080"
                    // becomes "http=host:8080".
                    if (server.Contains("@")) server = Regex.Replace(server, @"[^=;@/]+@", "");
                    if (enabled) found.Add("manual proxy " + server);
                    if (!string.IsNullOrWhiteSpace(pac)) found.Add("PAC " + Regex.Replace(pac, @"//[^/@]+@", "//"));
                }
            }
        }
        catch (Exception) { }
        return found.Count == 0 ? "none (TCP of the app does not use the Windows proxy)" : string.Join("; ", found.ToArray());
    }

    /// <summary>
    /// Finds enabled block rules in the Windows firewall that cover any given address for TCP and
    /// apply to every program or to this app.
    /// </summary>
    internal static List<ReachFirewallRule> BlockRules(IEnumerable<string> ips, Action<string> log)
    {
        List<ReachFirewallRule> rules = new List<ReachFirewallRule>();
        List<string> addresses = ips.ToList();
        // No addresses means no match is possible, so the firewall COM object is never created.
        if (addresses.Count == 0) return rules;
        try
        {
            // The firewall policy is reached late-bound through its ProgID, and properties are
            // read by reflection.
            object policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
            Func<object, string, object> get = delegate(object o, string name)
            {
                return o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
            };
            foreach (object rule in (System.Collections.IEnumerable)get(policy, "Rules"))
            {
                try
                {
                    if (!Convert.ToBoolean(get(rule, "Enabled"))) continue;
                    if (Convert.ToInt32(get(rule, "Action")) != 0) continue; /* NET_FW_ACTION_BLOCK */
                    string remote = Convert.ToString(get(rule, "RemoteAddresses"));
                    if (string.IsNullOrEmpty(remote) || remote == "*") continue;
                    // Rules whose remote addresses cover none of the given IPs, as judged by
                    // CoversAddress, are skipped.
                    if (!addresses.Any(delegate(string ip) { return MilelixServerReach.CoversAddress(remote, ip); })) continue;
                    int protocol = Convert.ToInt32(get(rule, "Protocol"));
                    if (protocol != 6 && protocol != 256) continue; /* TCP or Any, never UDP-only */
                    string app = Convert.ToString(get(rule, "ApplicationName"));
                    // A rule bound to a program counts only if its path contains the app name,
                    // compared case-insensitively; a rule with no program applies to all.
                    if (!string.IsNullOrEmpty(app) && app.IndexOf("milelix", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Handle keeps the live COM rule object; Outbound is true when Direction
                    // equals 2.
                    rules.Add(new ReachFirewallRule
                    {
                        Name = Convert.ToString(get(rule, "Name")), RemoteAddresses = remote, Application = app,
                        Grouping = Convert.ToString(get(rule, "Grouping")), Outbound = Convert.ToInt32(get(rule, "Direction")) == 2, Handle = rule
                    });
                }
                catch (Exception) { }
            }
        }
        catch (Exception ex) { log("Reach: firewall rules unreadable: " + ex.GetBaseException().Message); }
        foreach (ReachFirewallRule rule in rules) log("Reach: block rule '" + rule.Name + "' remote=" + rule.RemoteAddresses + " app=" + (rule.Application ?? "") + " out=" + rule.Outbound);
        return rules;
    }

    /// <summary>
    /// Probes all endpoints, then collects facts for failing addresses; evidence adds protocol
    /// exchanges, route reading and traces.
    /// </summary>
    internal static ReachSnapshot Snapshot(bool evidence, Action<string> log)
    {
        Stopwatch clock = Stopwatch.StartNew();
        ReachSnapshot snap = new ReachSnapshot();
        bool configRead;
        snap.Endpoints = AppEndpoints(log, out configRead);
        snap.ConfigRead = configRead;
        snap.Probes = ProbeAll(snap.Endpoints);
        foreach (ReachProbe probe in snap.Probes) log("Reach TCP " + probe.Detail);
        if (evidence)
        {
            try { snap.Exchanges = NativeReplyProbe.Run(snap.Probes, log); }
            catch (Exception ex) { log("Reach exchange skipped: " + ex.GetBaseException().Message); }
        }
        List<string> failing = MilelixServerReach.FailingAddresses(snap.Probes);
        List<string> moved = MilelixServerReach.MovedAddresses(snap.Probes, failing, snap.ConfigRead);
        // Moved addresses go to the end and are added even if they did not fail; failing [A,B]
        // with moved [B,C] gives [A,B,C], so traces target A and B.
        failing = failing.Except(moved).Concat(moved).ToList();
        if (evidence) ReadRoutes(snap, log);
        // Without evidence, failing addresses still get facts, but without traces, and Ms is taken
        // before that collection runs.
        if (failing.Count == 0 || !evidence)
        {
            snap.Ms = clock.ElapsedMilliseconds;
            if (failing.Count > 0) Collect(snap, failing, false, log);
            return snap;
        }
        // Traces run only if some failing address is not a moved one; failing [A] with moved [A]
        // gives 1 > 1, which is false.
        Collect(snap, failing, failing.Count > moved.Count, log);
        snap.Ms = clock.ElapsedMilliseconds;
        return snap;
    }

    /// <summary>
    /// Reads the IPv4 route table, retrying plain "route print" when the -4 output yields no parsed
    /// routes.
    /// </summary>
    private static void ReadRoutes(ReachSnapshot snap, Action<string> log)
    {
        try
        {
            CommandResult route = DiagnosticEngine.RunCommand(System32("route.exe"), "print -4", 8000);
            // A null output becomes empty so parsing and the report always see a string.
            snap.RouteOutput = route.Output ?? "";
            snap.Routes = MilelixServerReach.ParseRoutes(snap.RouteOutput);
            if (snap.Routes.Count == 0)
            {
                route = DiagnosticEngine.RunCommand(System32("route.exe"), "print", 8000);
                snap.RouteOutput = route.Output ?? "";
                snap.Routes = MilelixServerReach.ParseRoutes(snap.RouteOutput);
            }
        }
        catch (Exception ex) { log("Reach: route print failed: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Builds one ReachFacts per failing address, tracing at most the first two plus a fixed
    /// reference address.
    /// </summary>
    internal static void Collect(ReachSnapshot snap, List<string> failing, bool traces, Action<string> log)
    {
        List<string> traceTargets = failing.Take(2).ToList();
        Dictionary<string, Task<TraceResult>> traceTasks = new Dictionary<string, Task<TraceResult>>();
        if (traces)
        {
            // Distinct keeps the reference address from being traced twice when it is itself
            // failing.
            foreach (string ip in traceTargets.Concat(new string[] { MilelixNetworkSettings.Address("203.0.113.14") }).Distinct())
            {
                // 23500 ms per trace fits inside the 25000 ms shared wait below.
                traceTasks[ip] = Task.Factory.StartNew(() => Trace(ip, 23500), TaskCreationOptions.LongRunning);
            }
        }
        Task<List<string>> securityTask = Task.Factory.StartNew(() => SecurityProducts(log), TaskCreationOptions.LongRunning);
        Task<List<ReachFirewallRule>> firewallTask = Task.Factory.StartNew(() => BlockRules(failing, log), TaskCreationOptions.LongRunning);
        // Routes are read here only if Snapshot did not already read them.
        if (snap.Routes.Count == 0) ReadRoutes(snap, log);
        RouteEntry def = MilelixServerReach.DefaultRoute(snap.Routes);
        bool viaVpn; string defaultName;
        List<string> vpn = VpnAdapters(def == null ? null : def.Interface, out viaVpn, out defaultName);
        List<string> own = OwnAddresses();
        string proxy = ProxyText();
        Stopwatch deadline = Stopwatch.StartNew();
        // All waits share one 25000 ms deadline; if traces take 20 s, the security and firewall
        // queries get the remaining 5 s.
        Func<Task, bool> wait = delegate(Task t)
        {
            try { return t.Wait(Math.Max(0, 25000 - (int)deadline.ElapsedMilliseconds)); }
            catch (Exception) { return false; }
        };
        // Tasks still running after the deadline are left alone; their results are treated as
        // missing below.
        foreach (Task<TraceResult> t in traceTasks.Values) wait(t);
        wait(securityTask);
        wait(firewallTask);
        Func<string, TraceResult> traceOf = delegate(string ip)
        {
            Task<TraceResult> task;
            // Returns null for an address that was not traced or whose trace did not finish
            // successfully.
            return traceTasks.TryGetValue(ip, out task) && task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        };
        List<ReachFirewallRule> blocks = firewallTask.Status == TaskStatus.RanToCompletion ? firewallTask.Result : new List<ReachFirewallRule>();
        foreach (string ip in failing)
        {
            ReachFacts facts = new ReachFacts
            {
                Ip = ip,
                Probes = snap.Probes.Where(delegate(ReachProbe p) { return p.Ip == ip; }).ToList(),
                WorkingEndpoints = snap.Probes.Count(delegate(ReachProbe p) { return p.Ok; }),
                Trace = traceOf(ip),
                Reference = traceOf(MilelixNetworkSettings.Address("203.0.113.14")),
                OwnAddresses = own,
                DefaultGateways = MilelixServerReach.DefaultGateways(snap.Routes),
                CoveringRoutes = MilelixServerReach.CoveringRoutes(snap.Routes.Where(delegate(RouteEntry r) { return !r.Persistent; }), ip),
                FirewallBlocks = blocks.Where(delegate(ReachFirewallRule r) { return MilelixServerReach.CoversAddress(r.RemoteAddresses, ip); }).ToList(),
                Vpn = vpn,
                DefaultRouteViaVpn = viaVpn,
                DefaultInterface = defaultName,
                SecurityProducts = securityTask.Status == TaskStatus.RanToCompletion ? securityTask.Result : new List<string>(),
                Proxy = proxy
            };
            snap.Failing.Add(facts);
        }
    }

    /// <summary>
    /// Renders the snapshot as the plain-text report, with TCP results first, then exchanges,
    /// per-address verdicts and range routes.
    /// </summary>
    internal static string EvidenceText(ReachSnapshot snap)
    {
        StringBuilder b = new StringBuilder();
        b.AppendLine("Milelix-Unified " + DiagnosticEngine.CurrentVersion + " — server reachability (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ", " + snap.Ms + " ms)");
        b.AppendLine();
        b.AppendLine("== TCP (plain socket, Windows route, " + 4000 + " ms) ==");
        // An AuxOf above 0 marks an endpoint that serves as the NAT test or online check of that
        // port.
        foreach (ReachProbe p in snap.Probes) b.AppendLine(p.Detail + "  [" + p.Endpoint.Source + (p.Endpoint.AuxOf > 0 ? ", NAT test / online check of " + p.Endpoint.AuxOf.ToString(CultureInfo.InvariantCulture) : "") + "]");
        // The exchange section is written only when Snapshot ran with evidence and produced
        // exchanges.
        if (snap.Exchanges.Count > 0)
        {
            b.AppendLine();
            b.AppendLine("== protocol exchange with ID servers (TCP: TestNatRequest -> TestNatResponse; UDP: RegisterPk with a 5-character ID x" + NativeReplyProbe.UdpTries + " on one socket -> RegisterPkResponse; read-only) ==");
            foreach (ReplyExchange e in snap.Exchanges) b.AppendLine(e.Detail + "  [" + e.Endpoint.Source + "]");
            b.AppendLine("verdict: " + snap.Replies);
        }
        foreach (ReachFacts f in snap.Failing)
        {
            // The verdict comes from Decide for this one address's facts.
            ReachVerdict v = MilelixServerReach.Decide(f);
            b.AppendLine();
            b.AppendLine("== " + f.Ip + " fails while " + f.WorkingEndpoints + " other endpoints work ==");
            b.AppendLine("verdict: " + v.Place + " — " + v.Where);
            b.AppendLine("steps: " + v.Steps);
            b.AppendLine("default route interface: " + (f.DefaultInterface ?? "-") + "; via VPN: " + f.DefaultRouteViaVpn);
            b.AppendLine("default gateways: " + string.Join(", ", f.DefaultGateways.ToArray()));
            b.AppendLine("VPN / virtual adapters up: " + (f.Vpn.Count == 0 ? "none" : string.Join("; ", f.Vpn.ToArray())));
            b.AppendLine("routes covering " + f.Ip + ": " + (f.CoveringRoutes.Count == 0 ? "none (default route)" : string.Join("; ", f.CoveringRoutes.Select(delegate(RouteEntry r) { return r.Text; }).ToArray())));
            b.AppendLine("firewall block rules for it: " + (f.FirewallBlocks.Count == 0 ? "none" : string.Join("; ", f.FirewallBlocks.Select(delegate(ReachFirewallRule r) { return r.Name + " [" + r.RemoteAddresses + "]"; }).ToArray())));
            b.AppendLine("security software: " + (f.SecurityProducts.Count == 0 ? "none reported (or Windows Server)" : string.Join("; ", f.SecurityProducts.ToArray())));
            b.AppendLine("proxy: " + f.Proxy);
            // The target's trace is printed before the reference trace, and either is skipped when
            // null.
            foreach (TraceResult t in new TraceResult[] { f.Trace, f.Reference })
            {
                if (t == null) continue;
                b.AppendLine("-- " + t.Summary);
                b.AppendLine(t.Raw.Trim());
            }
        }
        List<RouteEntry> ranges = MilelixServerReach.RangeRoutes(snap.Routes);
        b.AppendLine();
        b.AppendLine("== routes for our server ranges ==");
        // Tells apart a route table that was never read from one with no routes for the server
        // ranges.
        b.AppendLine(ranges.Count == 0 ? (snap.Routes.Count == 0 ? "(route print not read)" : "none (default route)") : string.Join("\r\n", ranges.Select(delegate(RouteEntry r) { return r.Text; }).ToArray()));
        return b.ToString();
    }
}
}
