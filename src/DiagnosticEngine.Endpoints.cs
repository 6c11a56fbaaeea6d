/*
 * Diagnoses why the client cannot reach its configured servers and turns each finding into report
 * rows and technical log entries. TestProxy reads the current user's Internet Settings registry
 * values and, on Windows, the WinHTTP proxy. TestActiveConnections matches the client's live TCP
 * connections from netstat against the configured endpoints. TestServerEndpoints runs two parallel
 * TCP rounds, pings each distinct address once, then runs two parallel UDP rounds, and adds one
 * row per endpoint plus summaries. All results go into run.EndpointProbes through
 * RecordEndpointProbe, which AddTcpConnectivitySummary and TestProxy read back, so TestProxy's
 * "all TCP failed" wording only appears if the TCP probes were already recorded when it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Adds one proxy row chosen by precedence: a manual proxy or PAC script first, then
        /// auto-detect alone, then an Ok row when none is set. It also logs the raw flags and the
        /// WinHTTP proxy text as technical entries.
        /// </summary>
        private void TestProxy()
        {
            // Covers both the registry reads and the netsh call; any exception from either ends in
            // the catch below.
            try
            {
                // OpenSubKey returns null when the key does not exist, and every read below checks
                // for that, so a missing key behaves as "nothing configured" and reaches the Ok
                // branch.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    // A missing value falls back to 0, so the flag is false; a non-numeric value
                    // makes Convert.ToInt32 throw and lands in the catch.
                    bool manual = key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0),
                        CultureInfo.InvariantCulture) == 1;
                    string server = key == null ? string.Empty : Convert.ToString(
                        key.GetValue("ProxyServer", string.Empty),
                        CultureInfo.InvariantCulture);
                    string overrideText = key == null ? string.Empty : Convert.ToString(
                        key.GetValue("ProxyOverride", string.Empty),
                        CultureInfo.InvariantCulture);
                    string autoConfig = key == null ? string.Empty : Convert.ToString(
                        key.GetValue("AutoConfigURL", string.Empty),
                        CultureInfo.InvariantCulture);
                    // Only the presence of non-blank text counts here; whether the text is usable
                    // is checked separately.
                    bool hasPac = !string.IsNullOrWhiteSpace(autoConfig);
                    bool autoDetect = key != null && Convert.ToInt32(
                        key.GetValue("AutoDetect", 0),
                        CultureInfo.InvariantCulture) == 1;
                    Uri pacUri;
                    // Marks the PAC setting invalid only when text exists but does not parse as an
                    // absolute URI; a bare file name with no scheme fails, a full URI with a
                    // scheme passes.
                    bool pacUriInvalid = hasPac && !Uri.TryCreate(autoConfig,
                        UriKind.Absolute, out pacUri);
                    // A manual proxy switched on with a blank server address is treated as a
                    // broken setting.
                    bool manualServerInvalid = manual && string.IsNullOrWhiteSpace(server);
                    // The count guards the check below: All returns true on an empty sequence, so
                    // without tcpProbeTotal > 0 an empty probe list would read as "every TCP
                    // endpoint disconnected".
                    int tcpProbeTotal = run.EndpointProbes.Count(item =>
                        item.Endpoint.Protocol == EndpointProtocol.Tcp);
                    bool allTcpProbesDisconnected = tcpProbeTotal > 0
                        && run.EndpointProbes
                            .Where(item => item.Endpoint.Protocol == EndpointProtocol.Tcp)
                            .All(item => item.ConnectionState == EndpointConnectionState.Disconnected);
                    // Logs only true/false flags, so the proxy server, override list and PAC text
                    // themselves never appear in the technical log.
                    AddTechnical("تنظیمات پروکسی کاربر", "ManualProxy=" + manual +
                        "; ProxyServerConfigured=" + !string.IsNullOrWhiteSpace(server) +
                        "; ProxyOverrideConfigured=" + !string.IsNullOrWhiteSpace(overrideText) +
                        "; AutoConfig=" + hasPac + "; AutoDetect=" + autoDetect +
                        "; InvalidManual=" + manualServerInvalid +
                        "; InvalidPac=" + pacUriInvalid);
                    // Manual proxy and PAC share one row; auto-detect is reported only when
                    // neither is set.
                    if (manual || hasPac)
                    {
                        // Any one of the three problems raises the row to Warning; a correctly
                        // filled proxy with working TCP stays Info.
                        DiagnosticLevel proxyLevel = manualServerInvalid || pacUriInvalid
                            || allTcpProbesDisconnected
                            ? DiagnosticLevel.Warning : DiagnosticLevel.Info;
                        // Picks one sentence in order: a blank manual server wins over an invalid
                        // PAC, which wins over the generic "proxy is active" text.
                        string proxyDetail = manualServerInvalid
                            ? "پروکسی دستی فعال است، اما نشانی سرور پروکسی خالی است."
                            : pacUriInvalid
                            ? "نشانی تنظیم خودکار پروکسی (PAC) معتبر به نظر نمی‌رسد."
                            : "پروکسی دستی یا فایل تنظیم خودکار پروکسی برای حساب فعلی ویندوز فعال است.";
                        // The sentence about TCP destinations is added to whichever detail was
                        // chosen, so a blank manual server and total TCP failure are both
                        // mentioned.
                        if (allTcpProbesDisconnected)
                        {
                            proxyDetail += " هم‌زمان هیچ‌یک از مقصدهای TCP dalmeza وصل نشد؛"
                                + " بنابراین تنظیم پروکسی یا سیاست شبکه باید بررسی شود.";
                        }
                        // Attaches the ProxySettings action so the row offers a button to open the
                        // proxy settings.
                        Add(proxyLevel,
                            "پروکسی ویندوز",
                            proxyDetail,
                            "دکمه تنظیمات پروکسی را بزنید. اگر شبکه شما پروکسی لازم ندارد، تنظیم دستی و اسکریپت تنظیم را با نظر مدیر شبکه خاموش کنید؛ سپس با یک اینترنت دیگر آزمایش و بررسی تازه را اجرا کنید. پروکسی ویندوز به‌تنهایی بسته‌بودن پورت خام TCP را ثابت نمی‌کند.",
                            60, null, null, false, DiagnosticActionKind.ProxySettings,
                            "باز کردن تنظیمات پروکسی");
                    }
                    else if (autoDetect)
                    {
                        // With only auto-detect on, the row becomes Warning only when every TCP
                        // destination also failed.
                        Add(allTcpProbesDisconnected ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                            "تشخیص خودکار پروکسی ویندوز",
                            "تشخیص خودکار پروکسی برای حساب فعلی فعال است."
                                + (allTcpProbesDisconnected
                                    ? " هم‌زمان همه مقصدهای TCP قطع گزارش شدند."
                                    : string.Empty),
                            "اگر اتصال مشکل دارد، تنظیمات پروکسی را باز کنید و با نظر مدیر شبکه «تشخیص خودکار تنظیمات» را موقتاً آزمایش کنید؛ سپس بررسی تازه را اجرا کنید.",
                            60, null, null, false, DiagnosticActionKind.ProxySettings,
                            "باز کردن تنظیمات پروکسی");
                    }
                    else
                    {
                        // Uses the short Add overload, so this row carries no action.
                        Add(DiagnosticLevel.Ok, "پروکسی ویندوز",
                            "پروکسی دستی، فایل PAC یا تشخیص خودکار پروکسی در تنظیمات حساب فعلی فعال نیست.",
                            "در این بخش اقدامی لازم نیست. این بررسی فیلترشکن، آنتی‌ویروس یا پراکسی مستقلِ نصب‌شده را شناسایی نمی‌کند.",
                            60);
                    }
                }

                // Runs the WinHTTP check only where the directory separator is a backslash, the
                // Windows path convention.
                if (Path.DirectorySeparatorChar == '\\')
                {
                    // The third argument, 7000, is passed to RunCommand along with the netsh path
                    // and arguments.
                    CommandResult winHttp = RunCommand(Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                        "winhttp show proxy", 7000);
                    // Collapses every run of whitespace, including line breaks, into one space,
                    // and treats null output as empty.
                    string winHttpText = Regex.Replace(winHttp.Output ?? string.Empty, @"\s+", " ");
                    // Caps the logged text at 1000 characters so an unusually long output cannot
                    // swell the technical log.
                    if (winHttpText.Length > 1000)
                    {
                        winHttpText = winHttpText.Substring(0, 1000);
                    }

                    // Exit code and timeout flag are logged next to the text, so a failed or
                    // timed-out netsh still leaves a trace; the text passes through SafePath
                    // first.
                    AddTechnical("پروکسی WinHTTP", "ExitCode=" + winHttp.ExitCode + "; TimedOut="
                        + winHttp.TimedOut + "; Output=" + SafePath(winHttpText));
                }
            }
            catch (Exception ex)
            {
                // If the exception comes after a proxy row was already added, for example from the
                // netsh step, this Info row appears in addition to it.
                AddTechnical("خطای بررسی تنظیمات واسط شبکه", ex.Message);
                Add(DiagnosticLevel.Info, "بررسی پروکسی ویندوز",
                    "خواندن همه تنظیمات پروکسی حساب فعلی کامل نشد.",
                    "تنظیمات پروکسی را باز کنید و پروکسی دستی، اسکریپت تنظیم و تشخیص خودکار را با مدیر شبکه کنترل کنید.",
                    60, null, null, false, DiagnosticActionKind.ProxySettings,
                    "باز کردن تنظیمات پروکسی");
            }
        }

        /// <summary>
        /// Adds a positive row naming each configured TCP endpoint that one of the client's
        /// processes is connected to at this moment. It never adds a negative row.
        /// </summary>
        private void TestActiveConnections()
        {
            // With no known client process IDs there is nothing to match, and netstat is only run
            // on Windows.
            if (run.MilelixProcessIds.Count == 0 || Path.DirectorySeparatorChar != '\\')
            {
                return;
            }

            try
            {
                CommandResult netstat = RunCommand(Path.Combine(Environment.SystemDirectory, "netstat.exe"),
                    "-ano -p tcp", 7000);
                // A timeout or non-zero exit ends the check silently, with no row and no technical
                // entry.
                if (netstat.TimedOut || netstat.ExitCode != 0)
                {
                    return;
                }

                // The set removes duplicates, so several sockets to the same endpoint produce one
                // name in the report.
                HashSet<string> activeEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<ServerEndpoint> tcpEndpoints = serverEndpoints
                    .Where(item => item.Protocol == EndpointProtocol.Tcp)
                    .ToList();
                // Splitting on both CR and LF with empty entries removed keeps CRLF endings from
                // creating blank lines.
                foreach (string rawLine in netstat.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    // A TCP row splits into protocol, local address, foreign address, state and
                    // PID, so fields[2] is the remote endpoint and the last field is the PID.
                    string[] fields = Regex.Split(line, @"\s+");
                    int pid;
                    // Header and title lines fail this test because their first field is not TCP
                    // or their last field is not a number, so they are skipped.
                    if (fields.Length >= 5 && fields[0].Equals("TCP", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(fields[fields.Length - 1], out pid)
                        && run.MilelixProcessIds.Contains(pid))
                    {
                        // Every line owned by a client process is logged, including ones that
                        // match no configured endpoint.
                        AddTechnical("ارتباط فعال dalmeza‌دسک", SafePath(line));
                        string remoteEndpoint = fields[2];
                        foreach (ServerEndpoint endpoint in tcpEndpoints)
                        {
                            // The whole "address:port" must match, so neither another host whose
                            // address contains this one nor port 4430 for 443 counts.
                            if (remoteEndpoint.Equals(endpoint.AddressAndPort, StringComparison.OrdinalIgnoreCase))
                            {
                                activeEndpoints.Add(endpoint.DisplayText);
                            }
                        }
                    }
                }

                // No matches means no row at all; the endpoint rows from TestServerEndpoints still
                // cover reachability.
                if (activeEndpoints.Count > 0)
                {
                    Add(DiagnosticLevel.Ok, "ارتباط فعال dalmeza‌دسک", "در زمان بررسی، ارتباط فعال dalmeza‌دسک با این مقصدها دیده شد: "
                        + string.Join("، ", activeEndpoints.ToArray()) + ".",
                        "این نشانه مثبت است؛ کیفیت یا پایداری ارتباط در طول زمان را تضمین نمی‌کند.", 41);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged technically, because this check adds a positive signal
                // and nothing more.
                AddTechnical("خطای بررسی ارتباط‌های فعال", ex.Message);
            }
        }

        /// <summary>
        /// Tests every configured endpoint and adds per-endpoint rows, a TCP summary and, when
        /// needed, a UDP summary. TCP is tested and reported fully before any UDP probe is sent.
        /// </summary>
        private void TestServerEndpoints()
        {
            // The order of these lists fixes the index used by the result arrays below, so
            // tcpEndpoints[i] always pairs with firstTcp[i] and secondTcp[i].
            List<ServerEndpoint> tcpEndpoints = serverEndpoints
                .Where(item => item.Protocol == EndpointProtocol.Tcp)
                .ToList();
            List<ServerEndpoint> udpEndpoints = serverEndpoints
                .Where(item => item.Protocol == EndpointProtocol.Udp)
                .ToList();

            // Progress message showing how many TCP and UDP destinations are about to be tested.
            Report(44, "در حال آزمایش " + tcpEndpoints.Count + " مقصد TCP و " + udpEndpoints.Count + " مقصد UDP...");

            // Each round runs all TCP endpoints in parallel and returns only after every one has
            // finished.
            TcpTestResult[] firstTcp = RunTcpRound(tcpEndpoints);
            // A short pause lets a flapping route recover, then the second round separates
            // transient failures from stable failures.
            Thread.Sleep(250);
            TcpTestResult[] secondTcp = RunTcpRound(tcpEndpoints);

            // Each host is pinged once, even when it appears with several ports or with both
            // protocols.
            string[] addresses = serverEndpoints.Select(item => item.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            PingTestResult[] pingResults = new PingTestResult[addresses.Length];
            // Ping is only supplementary. The TCP port result remains the definitive server/port test.
            Parallel.For(0, addresses.Length, index =>
            {
                // Each parallel iteration writes only its own slot, so the array needs no locking.
                pingResults[index] = TestPingAddress(addresses[index]);
            });
            // Uses the same case-insensitive comparer as Distinct above, so the lookup by
            // endpoint.Address in the TCP loop always finds an entry.
            Dictionary<string, PingTestResult> pingByAddress = new Dictionary<string, PingTestResult>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < addresses.Length; index++)
            {
                pingByAddress[addresses[index]] = pingResults[index];
                // Ping entries are logged here, after the parallel loop, so their order follows
                // the address list rather than the order in which pings finished.
                AddTechnical("Ping " + addresses[index], pingResults[index].Detail);
            }

            // True only when every TCP endpoint failed in both rounds; false for an empty list.
            // When true, the per-endpoint failure rows are downgraded to Info.
            bool allTcpEndpointsUnavailable = tcpEndpoints.Count > 0
                && Enumerable.Range(0, tcpEndpoints.Count)
                    .All(i => !firstTcp[i].Success && !secondTcp[i].Success);
            for (int index = 0; index < tcpEndpoints.Count; index++)
            {
                ServerEndpoint endpoint = tcpEndpoints[index];
                // Both attempts are logged separately, so a one-of-two result shows which round
                // failed.
                AddTechnical("TCP " + endpoint.AddressAndPort + " - attempt 1", firstTcp[index].Detail);
                AddTechnical("TCP " + endpoint.AddressAndPort + " - attempt 2", secondTcp[index].Detail);
                // Checks whether any other TCP port on the same address succeeded in either round.
                // For example, if port 443 failed twice but port 80 on that host connected once,
                // the 443 row blames the port or service rather than the host.
                bool anotherPortWorked = false;
                for (int other = 0; other < tcpEndpoints.Count; other++)
                {
                    if (other != index && tcpEndpoints[other].Address.Equals(endpoint.Address, StringComparison.OrdinalIgnoreCase)
                        && (firstTcp[other].Success || secondTcp[other].Success))
                    {
                        anotherPortWorked = true;
                        break;
                    }
                }
                // The ping result only shapes the wording of a failed endpoint's row; it never
                // changes its level.
                AddTcpEndpointResult(endpoint, firstTcp[index], secondTcp[index],
                    pingByAddress[endpoint.Address].Success, anotherPortWorked, allTcpEndpointsUnavailable);
            }
            // Must come after the loop above, because the summary counts the probes that
            // AddTcpEndpointResult just recorded.
            AddTcpConnectivitySummary(tcpEndpoints);

            // The UDP rounds follow the same two-round pattern as TCP, with the same 250 ms pause
            // between them.
            UdpTestResult[] firstUdp = RunUdpRound(udpEndpoints);
            Thread.Sleep(250);
            UdpTestResult[] secondUdp = RunUdpRound(udpEndpoints);
            // Warning results, meaning probe errors, are not counted in any of these three totals.
            int udpSilent = 0; int udpAnswered = 0; int udpRejected = 0;
            for (int index = 0; index < udpEndpoints.Count; index++)
            {
                ServerEndpoint endpoint = udpEndpoints[index];
                AddTechnical("UDP " + endpoint.AddressAndPort + " - attempt 1", firstUdp[index].Detail);
                AddTechnical("UDP " + endpoint.AddressAndPort + " - attempt 2", secondUdp[index].Detail);
                // AddUdpEndpointResult returns the level it classified, which decides the counter
                // to increment.
                DiagnosticLevel udpLevel = AddUdpEndpointResult(endpoint, firstUdp[index], secondUdp[index]);
                if (udpLevel == DiagnosticLevel.Info) udpSilent++; else if (udpLevel == DiagnosticLevel.Ok) udpAnswered++;
                else if (udpLevel == DiagnosticLevel.Error) udpRejected++;
            }
            // The summary appears only if at least one endpoint stayed silent. For example, 5 UDP
            // endpoints with 2 answered, 1 rejected and 2 silent print those three numbers, while
            // a sixth endpoint with a probe error appears in the total only.
            if (udpSilent > 0)
            {
                Add(DiagnosticLevel.Info, "جمع‌بندی پاسخ UDP", "نتیجه " + udpEndpoints.Count + " مقصد UDP: پاسخ‌دار " + udpAnswered + "، رد صریح " + udpRejected + "، بی‌پاسخ و نامشخص " + udpSilent + ". جزئیات تک‌تک مقصدها در جدول گزارش ثبت شده است.",
                    "«بی‌پاسخ» را قطع اعلام نمی‌کنیم: پورت UDP ممکن است باز باشد ولی به بسته عمومی جواب ندهد، یا فایروال رایانه، شبکه یا سرور بسته را بی‌صدا حذف کرده باشد. فقط پاسخ معتبر، رد صریح یا ثبت DROP در فایروال نتیجه قوی‌تری می‌دهد.",
                    58);
            }
        }

        /// <summary>
        /// Adds one TCP summary row from the probes already stored in run.EndpointProbes; the
        /// tcpEndpoints argument supplies only the total. No row is added when there are no TCP
        /// endpoints.
        /// </summary>
        private void AddTcpConnectivitySummary(IList<ServerEndpoint> tcpEndpoints)
        {
            List<EndpointProbeResult> tcpProbes = run.EndpointProbes
                .Where(item => item.Endpoint.Protocol == EndpointProtocol.Tcp)
                .ToList();
            // "Connected" includes endpoints that succeeded in only one round; "stable" requires
            // both rounds, which is the Ok level.
            int connected = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Connected);
            int disconnected = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Disconnected);
            int stable = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Connected
                && item.Level == DiagnosticLevel.Ok);
            AddTechnical("جمع‌بندی اتصال TCP", "Total=" + tcpEndpoints.Count
                + "; Connected=" + connected + "; Disconnected=" + disconnected
                + "; Stable=" + stable);

            // Chooses one of three rows: none connected is Error, all connected is Ok or Warning,
            // and a mix is Warning.
            if (tcpEndpoints.Count > 0 && connected == 0)
            {
                Add(DiagnosticLevel.Error, "ارتباط با همه مقاصد TCP قطع است",
                    "هیچ‌یک از " + tcpEndpoints.Count + " مقصد TCP در دو نوبت آزمایش وصل نشد.",
                    "علت (این رایانه، شبکه یا اینترنت‌دهنده) و قدم‌های ساده در ردیف «دسترسی به سرورهای dalmeza‌دسک» آمده است."
                        + " اگر آن ردیف نیست: آزمایش را با اینترنت دیگری (مثلاً اینترنت گوشی) تکرار کنید و VPN، پراکسی و آنتی‌ویروس را یک بار خاموش کنید.",
                    56, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه");
            }
            else if (tcpEndpoints.Count > 0 && connected == tcpEndpoints.Count)
            {
                // For example, 4 endpoints that all connected but with 3 stable give a Warning row
                // saying 1 endpoint failed one of its two rounds.
                DiagnosticLevel level = stable == tcpEndpoints.Count
                    ? DiagnosticLevel.Ok : DiagnosticLevel.Warning;
                Add(level,
                    level == DiagnosticLevel.Ok ? "ارتباط با همه مقاصد TCP برقرار است"
                        : "ارتباط با همه مقاصد TCP برقرار اما ناپایدار است",
                    "هر " + tcpEndpoints.Count + " مقصد TCP دست‌کم در یک نوبت وصل شد"
                        + (stable == tcpEndpoints.Count ? " و هر دو نوبت موفق بود."
                            : "؛ برای " + (tcpEndpoints.Count - stable) + " مقصد یکی از دو نوبت ناموفق بود."),
                    level == DiagnosticLevel.Ok
                        ? "مسیر TCP این رایانه به سرورهای تعریف‌شده برقرار است و در این بخش اقدامی لازم نیست."
                        : "بررسی را تکرار و با اینترنت دیگری مقایسه کنید. قطع‌و‌وصل می‌تواند از ناپایداری اینترنت یا سیاست شبکه باشد.",
                    56, null, null, false,
                    level == DiagnosticLevel.Ok ? DiagnosticActionKind.None : DiagnosticActionKind.NetworkSettings,
                    level == DiagnosticLevel.Ok ? null : "باز کردن تنظیمات شبکه");
            }
            else if (tcpEndpoints.Count > 0)
            {
                // Partial failure reports both counts and offers the network settings action.
                Add(DiagnosticLevel.Warning, "ارتباط با بخشی از مقاصد TCP قطع است",
                    "از " + tcpEndpoints.Count + " مقصد TCP، تعداد " + connected
                        + " مقصد وصل و " + disconnected + " مقصد قطع بود.",
                    "ردیف‌های «قطع» جدول را بررسی کنید. اگر پورت‌های قطع با اینترنت دیگری وصل شدند، فایروال یا سیاست شبکه فعلی باید اصلاح شود؛ اگر در همه شبکه‌ها قطع‌اند، وضعیت سرویس سمت سرور بررسی شود.",
                    56, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه");
            }
        }

        /// <summary>
        /// Runs one test per endpoint in parallel and stores each result at its endpoint's index.
        /// Parallel.For blocks until every test finishes, so the array is complete when returned.
        /// </summary>
        private TcpTestResult[] RunTcpRound(IList<ServerEndpoint> endpoints)
        {
            TcpTestResult[] results = new TcpTestResult[endpoints.Count];
            Parallel.For(0, endpoints.Count, index =>
            {
                results[index] = TestTcpEndpoint(endpoints[index]);
            });
            return results;
        }

        /// <summary>
        /// Same pattern as RunTcpRound, for the UDP probe.
        /// </summary>
        private UdpTestResult[] RunUdpRound(IList<ServerEndpoint> endpoints)
        {
            UdpTestResult[] results = new UdpTestResult[endpoints.Count];
            Parallel.For(0, endpoints.Count, index =>
            {
                results[index] = TestUdpEndpoint(endpoints[index]);
            });
            return results;
        }

        /// <summary>
        /// Tries a bound connection first and retries unbound only when the failure is marked
        /// SourceUnusable; any other failure is returned as is.
        /// </summary>
        private TcpTestResult TestTcpEndpoint(ServerEndpoint endpoint)
        {
            TcpTestResult first = TestTcpEndpoint(endpoint, true);
            if (!first.Success && first.SourceUnusable)
            {
                // The bound source interface could not be used; retry once without binding so
                // the server is not reported as failed because of the local interface.
                UnifiedDirect.NoteFallback();
                TcpTestResult retry = TestTcpEndpoint(endpoint, false);
                // The retry's own result is returned, with the first attempt's error appended in
                // parentheses so both appear in the log.
                retry.Detail = retry.Detail
                    + " (پس از خطای کارت شبکه: " + first.Detail + ")";
                return retry;
            }
            return first;
        }

        /// <summary>
        /// One IPv4 connection attempt, optionally bound through UnifiedDirect.Bind first, waiting
        /// at most timeoutMs.
        /// </summary>
        private TcpTestResult TestTcpEndpoint(ServerEndpoint endpoint, bool bind)
        {
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                IAsyncResult async = null;
                try
                {
                    if (bind)
                    {
                        UnifiedDirect.Bind(client.Client, endpoint.Address);
                    }
                    // The connect runs asynchronously so the wait below can enforce timeoutMs. On
                    // timeout the method returns without EndConnect and the using block disposes
                    // the client.
                    async = client.BeginConnect(endpoint.Address, endpoint.Port, null, null);
                    if (!async.AsyncWaitHandle.WaitOne(timeoutMs, false))
                    {
                        return new TcpTestResult { Success = false, Detail = "Timeout" };
                    }
                    // EndConnect rethrows any connect error, such as a refusal, and the catch
                    // below turns it into a failed result.
                    client.EndConnect(async);
                    return new TcpTestResult { Success = true, Detail = "Connected" };
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps wrapped errors, so a SocketException underneath is
                    // still recognised and its error code and native code reach the log.
                    Exception baseError = ex.GetBaseException();
                    SocketException socketError = baseError as SocketException;
                    string detail = socketError == null ? baseError.Message
                        : socketError.SocketErrorCode + " (" + socketError.NativeErrorCode + "): " + socketError.Message;
                    // SourceUnusable is set only when binding was attempted,
                    // UnifiedDirect.SourceUnusable accepts the error, and the socket reports
                    // itself bound. Only then does the caller retry unbound.
                    return new TcpTestResult
                    {
                        Success = false,
                        Detail = detail,
                        SourceUnusable = bind && UnifiedDirect.SourceUnusable(socketError)
                            && UnifiedDirect.IsBound(client.Client)
                    };
                }
                finally
                {
                    // Closes the wait handle on every path, including success, timeout and error.
                    if (async != null)
                    {
                        async.AsyncWaitHandle.Close();
                    }
                }
            }
        }

        private UdpTestResult TestUdpEndpoint(ServerEndpoint endpoint)
        {
            // UDP has no connection handshake. A short packet is sent to the endpoint;
            // silence is neither proof of success nor a definitive blocked port.
            int udpTimeout = Math.Max(350, Math.Min(timeoutMs, 1400));
            // A fixed ASCII payload; its byte count is what "Sent" reports.
            byte[] probe = Encoding.ASCII.GetBytes("DOR-DIAG-UDP/1");
            // Declared outside the try so the catch blocks can report whether the payload was sent
            // before the failure; it stays 0 if the error came first.
            int sentBytes = 0;
            try
            {
                using (UdpClient client = new UdpClient(AddressFamily.InterNetwork))
                {
                    // Both timeouts use udpTimeout, which clamps timeoutMs to between 350 and 1400
                    // ms; for example, 5000 becomes 1400 and 200 becomes 350.
                    client.Client.SendTimeout = udpTimeout;
                    client.Client.ReceiveTimeout = udpTimeout;
                    UnifiedDirect.Bind(client.Client, endpoint.Address);
                    // Connecting a UDP socket sends nothing; it fixes the remote peer, which lets
                    // a refusal from that peer show up as a SocketException, for example
                    // ConnectionReset, on the following Receive.
                    client.Connect(endpoint.Address, endpoint.Port);
                    sentBytes = client.Send(probe, probe.Length);
                    IPEndPoint responder = null;
                    // Blocks until a datagram arrives or ReceiveTimeout expires. Any datagram
                    // counts as a response, whatever its content.
                    byte[] response = client.Receive(ref responder);
                    return new UdpTestResult
                    {
                        State = UdpProbeState.ResponseReceived,
                        SentBytes = sentBytes,
                        ReceivedBytes = response == null ? 0 : response.Length,
                        Detail = "Sent=" + sentBytes + "; Response=" + (response == null ? 0 : response.Length) + " bytes"
                    };
                }
            }
            catch (SocketException ex)
            {
                // Silence ends up here; it is classified as NoResponse, not as a failure.
                if (ex.SocketErrorCode == SocketError.TimedOut
                    || ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    // A timeout is not positive proof that the port is reachable, but it is not
                    // a confirmed block either, so it is kept informational.
                    return new UdpTestResult { State = UdpProbeState.NoResponse, SentBytes = sentBytes,
                        Detail = "Sent=" + sentBytes + "; No response (" + ex.SocketErrorCode + ")" };
                }

                // Errors in the rejection list count as a definite refusal, which ClassifyUdp
                // turns into Error.
                if (IsExplicitUdpRejection(ex.SocketErrorCode))
                {
                    return new UdpTestResult { State = UdpProbeState.Rejected, SentBytes = sentBytes,
                        Detail = ex.SocketErrorCode + " (" + ex.NativeErrorCode + "): " + ex.Message };
                }
                // Any other socket error means the probe itself could not finish and becomes a
                // Warning later.
                return new UdpTestResult { State = UdpProbeState.ProbeError,
                    Detail = ex.SocketErrorCode + " (" + ex.NativeErrorCode + "): " + ex.Message,
                    SentBytes = sentBytes };
            }
            catch (Exception ex)
            {
                // Non-socket exceptions are treated the same way as unlisted socket errors:
                // ProbeError.
                return new UdpTestResult { State = UdpProbeState.ProbeError,
                    Detail = ex.GetBaseException().Message, SentBytes = sentBytes };
            }
        }

        /// <summary>
        /// Lists the socket errors treated as a definite UDP refusal: refused or reset by the peer,
        /// an unreachable network or host, an unresolved host, an unusable local address, or denied
        /// access.
        /// </summary>
        private static bool IsExplicitUdpRejection(SocketError error)
        {
            return error == SocketError.ConnectionRefused
                || error == SocketError.ConnectionReset
                || error == SocketError.NetworkUnreachable
                || error == SocketError.HostUnreachable
                || error == SocketError.HostNotFound
                || error == SocketError.AddressNotAvailable
                || error == SocketError.AccessDenied;
        }

        /// <summary>
        /// Combines two rounds by precedence: any response gives Ok, then any rejection gives
        /// Error, then any probe error gives Warning, and otherwise Info. Null results are ignored,
        /// so two nulls give Info. For example, Rejected then ResponseReceived gives Ok, because
        /// one answer outweighs a refusal.
        /// </summary>
        internal static DiagnosticLevel ClassifyUdp(UdpTestResult first, UdpTestResult second)
        {
            if ((first != null && first.State == UdpProbeState.ResponseReceived)
                || (second != null && second.State == UdpProbeState.ResponseReceived))
            {
                return DiagnosticLevel.Ok;
            }
            if ((first != null && first.State == UdpProbeState.Rejected)
                || (second != null && second.State == UdpProbeState.Rejected))
            {
                return DiagnosticLevel.Error;
            }
            if ((first != null && first.State == UdpProbeState.ProbeError)
                || (second != null && second.State == UdpProbeState.ProbeError))
            {
                return DiagnosticLevel.Warning;
            }
            return DiagnosticLevel.Info;
        }

        /// <summary>
        /// A single ping with its timeout clamped to 250–2500 ms; for example, 100 becomes 250 and
        /// 4000 becomes 2500.
        /// </summary>
        private PingTestResult TestPingAddress(string address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(address, Math.Max(250, Math.Min(timeoutMs, 2500)));
                    // Only the Success status counts; TimedOut or any other status is a failure,
                    // with the status and round-trip time kept in Detail.
                    bool success = reply != null && reply.Status == IPStatus.Success;
                    return new PingTestResult
                    {
                        Success = success,
                        Detail = reply == null ? "No reply" : reply.Status + "; RTT=" + reply.RoundtripTime + "ms"
                    };
                }
            }
            catch (Exception ex)
            {
                // An exception from Send is reported as a failed ping carrying the innermost error
                // message.
                return new PingTestResult
                {
                    Success = false,
                    Detail = ex.GetBaseException().Message
                };
            }
        }

        /// <summary>
        /// Records one TCP probe and adds its row from the two round results. The ping result and
        /// the other-port result only pick the explanation shown for a total failure, and
        /// groupedFailure downgrades that row to Info.
        /// </summary>
        private void AddTcpEndpointResult(ServerEndpoint endpoint, TcpTestResult first, TcpTestResult second,
            bool pingSuccess, bool anotherPortWorked, bool groupedFailure = false)
        {
            // Counts successful rounds, from 0 to 2, and picks the branch below.
            int successCount = (first.Success ? 1 : 0) + (second.Success ? 1 : 0);
            string title = "TCP " + endpoint.ServerKind + " — " + endpoint.AddressAndPort;
            if (successCount == 2)
            {
                // Two successes: Ok and Connected, which the summary counts as stable.
                RecordEndpointProbe(endpoint, DiagnosticLevel.Ok, EndpointConnectionState.Connected,
                    "هر دو نوبت موفق");
                Add(DiagnosticLevel.Ok, title, "اتصال TCP در هر دو نوبت برقرار شد.",
                    "دسترسی این رایانه به این مقصد برقرار است و در این بخش اقدامی لازم نیست.",
                    55, connectionState: "وصل");
            }
            else if (successCount == 1)
            {
                // One success still records Connected, so the summary counts this endpoint as
                // connected but not stable.
                RecordEndpointProbe(endpoint, DiagnosticLevel.Warning, EndpointConnectionState.Connected,
                    "ناپایدار؛ یک نوبت موفق");
                Add(DiagnosticLevel.Warning, title, "یکی از دو نوبت اتصال TCP موفق و نوبت دیگر ناموفق بود؛ مسیر احتمالاً ناپایدار است.",
                    "آزمایش را دوباره انجام دهید و اگر تکرار شد، با اینترنت دیگری بررسی کنید. در شبکه سازمانی، پایداری مسیر و فایروال این مقصد باید کنترل شود.",
                    55, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", "وصل");
            }
            else
            {
                // Zero successes records Disconnected, which TestProxy and the summary read back.
                RecordEndpointProbe(endpoint, DiagnosticLevel.Error,
                    EndpointConnectionState.Disconnected, "هر دو نوبت ناموفق");
                string detail = "اتصال TCP در هر دو نوبت ناموفق بود. ";
                // Explanation precedence: another working port on the host, then a ping reply,
                // then no sign of life at all.
                if (anotherPortWorked)
                {
                    detail += "دسترسی TCP به پورت دیگری روی همین نشانی برقرار شد؛ بنابراین مشکل به این پورت یا سرویس مربوط است.";
                }
                else if (pingSuccess)
                {
                    detail += "نشانی به پینگ پاسخ داد، اما هیچ اتصال موفقی به این پورت ثبت نشد.";
                }
                else
                {
                    detail += "پاسخ موفق پینگ نیز دریافت نشد؛ البته بعضی سرورها پینگ را مسدود می‌کنند.";
                }

                if (groupedFailure)
                {
                    // A failure of every TCP endpoint is explained once in a separate summary row;
                    // the per-endpoint row is kept for reference only.
                    Add(DiagnosticLevel.Info, title, detail,
                        "علت و راه‌حل در ردیف «دسترسی به سرورهای dalmeza‌دسک» آمده است.",
                        55, null, null, false, DiagnosticActionKind.None, null, "قطع");
                }
                else
                {
                    // Standalone failure row naming the exact address and port, with the network
                    // settings action.
                    Add(DiagnosticLevel.Error, title, detail,
                        "ابتدا آزمایش را با اینترنت دیگری تکرار کنید. اگر فقط شبکه فعلی ناموفق است، مدیر شبکه باید دسترسی خروجی TCP به "
                        + endpoint.AddressAndPort + " را در فایروال بررسی کند؛ در غیر این صورت وضعیت سرویس سمت سرور بررسی شود.",
                        55, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", "قطع");
                }
            }
        }

        /// <summary>
        /// Classifies the two UDP rounds, records the probe, adds a row for every level except
        /// Info, and returns the level so the caller can count it.
        /// </summary>
        private DiagnosticLevel AddUdpEndpointResult(ServerEndpoint endpoint, UdpTestResult first, UdpTestResult second)
        {
            // A UDP response or an explicit rejection is authoritative. No response proves neither
            // an open port nor a blocking rule, so it only records the probe without a report row.
            // Only a send/socket error produced by the probe itself is a warning.
            DiagnosticLevel level = ClassifyUdp(first, second);
            string title = "UDP " + endpoint.ServerKind + " — " + endpoint.AddressAndPort;
            if (level == DiagnosticLevel.Ok)
            {
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Connected,
                    "پاسخ دریافت شد");
                // Reports the larger byte count of the two rounds; a null round counts as 0.
                int receivedBytes = Math.Max(first == null ? 0 : first.ReceivedBytes,
                    second == null ? 0 : second.ReceivedBytes);
                Add(level, title, "از همین مقصد پاسخ UDP دریافت شد (" + receivedBytes + " بایت).",
                    "مسیر رفت‌وبرگشت UDP در زمان بررسی پاسخ داده است و در این بخش اقدامی لازم نیست.",
                    58, connectionState: "وصل");
                return level;
            }
            else if (level == DiagnosticLevel.Error)
            {
                // A rejection records Disconnected and offers the Windows firewall action.
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Disconnected,
                    "رد صریح شبکه");
                Add(level, title, "برای دست‌کم یکی از دو نوبت آزمون، خطای صریح شبکه یا ردشدن UDP دریافت شد.",
                    "آزمایش را با اینترنت دیگری تکرار کنید. مدیر شبکه باید دسترسی خروجی UDP به "
                        + endpoint.AddressAndPort + " را بررسی کند و در صورت تکرار، سرویس سمت سرور نیز کنترل شود.",
                    58, null, null, false, DiagnosticActionKind.FirewallSettings, "باز کردن فایروال ویندوز", "قطع");
            }
            else if (level == DiagnosticLevel.Warning)
            {
                // A probe error records Indeterminate, because the destination was never really
                // tested.
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Indeterminate,
                    "آزمون کامل نشد");
                Add(level, title, "آزمون UDP به‌علت یک خطای محلی یا سیستمی کامل نشد.",
                    "برنامه را دوباره اجرا کنید. اگر نتیجه تکرار شد، تنظیمات امنیتی ویندوز، آنتی‌ویروس و فایروال برای UDP این مقصد بررسی شود.",
                    58, null, null, false, DiagnosticActionKind.FirewallSettings,
                    "باز کردن فایروال ویندوز", "نامشخص");
            }
            else
            {
                // Both attempts got no reply; UDP is connectionless, so this is not reported as a blocked port.
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Indeterminate,
                    "پاسخی دریافت نشد؛ باز یا بسته بودن قطعی نیست");
            }
            // Also reached on the Error, Warning and silent paths; the Ok path returned earlier.
            return level;
        }

        /// <summary>
        /// Appends one probe entry to run.EndpointProbes, storing endpoint.Copy() together with its
        /// level, connection state and outcome text.
        /// </summary>
        private void RecordEndpointProbe(ServerEndpoint endpoint, DiagnosticLevel level,
            EndpointConnectionState connectionState, string outcome)
        {
            run.EndpointProbes.Add(new EndpointProbeResult
            {
                Endpoint = endpoint.Copy(),
                Level = level,
                ConnectionState = connectionState,
                Outcome = outcome
            });
        }

        /// <summary>
        /// Splits on tab characters; null becomes a single empty field, and "a\tb" gives two
        /// fields.
        /// </summary>
        internal static string[] SplitTabFields(string value)
        {
            return (value ?? string.Empty).Split('\t');
        }
    }
}
