/*
 * Installed copies and Windows state: installations from made Uninstall keys in Mono's registry
 * (HKCU under ~/.mono/registry, HKLM under /etc/mono/registry or MONO_REGISTRY_PATH), the broken
 * install, the portable leftover, the firewall profile keys, system events, name resolution, the
 * service override, the UDP replies of the client's log, the Windows proxy, protected players
 * running and the free space of the reports' drive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Tests that make registry keys, files and processes under Mono, then remove them, so each
    /// test leaves the machine as it found it.
    /// </summary>
    public sealed class InstallationTests
    {
        /// <summary>
        /// Ends in a backslash so an entry's name can be appended directly.
        /// </summary>
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string FirewallPolicy = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
        private const string PortableRow = "نسخهٔ قابل‌حمل باقی‌مانده";

        /// <summary>
        /// A key made for one test; disposing deletes the outermost key of its path that did not
        /// exist (or was empty) before, so the registry is left as it was.
        /// </summary>
        private sealed class MadeKey : IDisposable
        {
            private readonly RegistryKey root;
            private readonly string top;
            internal readonly RegistryKey Key;

            /// <summary>
            /// Walks the path from its first part downward and stops at the first level that is
            /// missing or empty. For Software\A\B, with Software filled and A missing, top becomes
            /// Software\A, so Dispose removes A and everything made under it. If every level
            /// already exists with content, top stays null and Dispose deletes nothing.
            /// </summary>
            internal MadeKey(RegistryKey root, string path)
            {
                this.root = root;
                string[] parts = path.Split('\\');
                for (int i = 1; i <= parts.Length && top == null; i++)
                {
                    // Mono opens HKCU\Software even where it was never made; an empty key counts as new.
                    using (RegistryKey existing = root.OpenSubKey(string.Join("\\", parts, 0, i)))
                        if (existing == null || existing.SubKeyCount + existing.ValueCount == 0) top = string.Join("\\", parts, 0, i);
                }
                // CreateSubKey makes any missing levels and returns the key opened for writing.
                Key = root.CreateSubKey(path);
            }

            public void Dispose()
            {
                // The key is closed before its tree is deleted.
                Key.Close();
                if (top != null) root.DeleteSubKeyTree(top);
            }
        }

        private static MadeKey Entry(string name, string version, string location, bool msi = false, string uninstall = "uninstall.exe")
        {
            // A random key name keeps entries apart, so one test can make several at once and each
            // goes away on dispose.
            var made = new MadeKey(Registry.CurrentUser, Uninstall + "PrilaViaTest-" + Guid.NewGuid().ToString("N"));
            made.Key.SetValue("DisplayName", name);
            made.Key.SetValue("DisplayVersion", version);
            made.Key.SetValue("UninstallString", uninstall);
            if (location != null) made.Key.SetValue("InstallLocation", location);
            // WindowsInstaller = 1 marks the entry as a Windows Installer product.
            if (msi) made.Key.SetValue("WindowsInstaller", 1);
            return made;
        }

        private static string AppFolder(bool withApp)
        {
            string folder = Harness.TempFolder();
            // The executable is written empty; its presence in the folder is what the tests vary.
            if (withApp) File.WriteAllText(Path.Combine(folder, "dorsandesk.exe"), "");
            return folder;
        }

        [Fact]
        public void InstallationsListedWithNewestVersion()
        {
            using (Entry("dorsandesk", "1.2.3", AppFolder(true)))
            using (Entry("درسان‌دسک", "1.10.0", AppFolder(true)))
            using (Entry("dorsandesk", "9.9.9", null, uninstall: @"""C:\Program Files\Google\Chrome\Application\chrome.exe"" --uninstall-app-id=abc"))
            {
                DiagnosticRun run = Harness.Checks(Harness.Engine(), "TestBrokenInstall");
                // 1.10.0 wins over 1.2.3 because versions compare by number, not as text. The
                // expected value has a revision of 0, so the installed version carries four parts.
                Assert.Equal(new Version(1, 10, 0, 0), run.InstalledVersion);
                // Each installation is its own technical entry; joined together, they must contain
                // both client versions.
                string listed = string.Join("\n", run.Technical.Where(t => t.Name == "نسخه نصب‌شده").Select(t => t.Value).ToArray());
                Assert.Contains("Version=1.2.3", listed);
                Assert.Contains("Version=1.10.0", listed);
                // The browser's web-app shortcut is not the client.
                Assert.DoesNotContain("9.9.9", listed);
                // Both real folders hold the executable, so no broken-install row appears.
                Assert.Null(Harness.Row(run, DiagnosticEngine.BrokenInstallStage));
            }
        }

        [Theory]
        [InlineData(true, false, true)]   // the install folder lacks the executable
        [InlineData(false, true, true)]   // a Windows Installer product with nothing under Program Files
        [InlineData(false, false, false)] // no folder and no installer product: nothing to judge
        public void BrokenInstallWhenFilesGone(bool withLocation, bool msi, bool warned)
        {
            using (Entry("dorsandesk", "2.0.1", withLocation ? AppFolder(false) : null, msi))
            {
                DiagnosticResult row = Harness.Row(Harness.Checks(Harness.Engine(), "TestBrokenInstall"), DiagnosticEngine.BrokenInstallStage);
                Assert.Equal(warned, row != null);
                if (warned)
                {
                    Assert.Equal(DiagnosticLevel.Warning, row.Level);
                    // Named once: both registry views read the current user's one key.
                    Assert.Contains("ویندوز «dorsandesk 2.0.1» را", row.Finding);
                }
            }
        }

        [Fact]
        public void PortableLeftoverUntilAnEntryOwnsIt()
        {
            // Mono's LocalApplicationData follows XDG_DATA_HOME at every call.
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A fresh data folder holds only the leftover made below.
            string data = Harness.TempFolder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                string folder = Path.Combine(data, "dorsandesk");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "dorsandesk.exe"), "");
                // With no entry naming the folder, the leftover row appears.
                Assert.NotNull(Harness.Row(Harness.Checks(Harness.Engine(), "TestPortableLeftover"), PortableRow));
                // InstallLocation is written in quotes and with a trailing separator, yet the row
                // still disappears, so that form is matched to the folder.
                using (Entry("dorsandesk", "1.0.0", "\"" + folder + Path.DirectorySeparatorChar + "\""))
                    Assert.Null(Harness.Row(Harness.Checks(Harness.Engine(), "TestPortableLeftover"), PortableRow));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }
        }

        [Theory]
        [InlineData(0, 0, 0, true)]
        [InlineData(0, 1, 0, false)]
        public void FirewallProfilesFromRegistry(int domain, int standard, int pub, bool allOff)
        {
            using (var policy = new MadeKey(Registry.LocalMachine, FirewallPolicy))
            {
                // Domain, Public and Standard are written here. ReadRegistry reports them as
                // Domain, Private, Public, with Standard appearing as Private.
                using (RegistryKey key = policy.Key.CreateSubKey("DomainProfile")) key.SetValue("EnableFirewall", domain);
                using (RegistryKey key = policy.Key.CreateSubKey("PublicProfile")) key.SetValue("EnableFirewall", pub);
                using (RegistryKey key = policy.Key.CreateSubKey("StandardProfile"))
                using (RegistryKey logging = key.CreateSubKey("Logging"))
                {
                    key.SetValue("EnableFirewall", standard);
                    // DefaultOutboundAction = 1 is set only on the Standard profile, so
                    // OutboundBlock is true only for Private; its log path is read back
                    // unexpanded.
                    key.SetValue("DefaultOutboundAction", 1);
                    logging.SetValue("LogFilePath", @"%systemroot%\fw.log");
                }

                List<FirewallProfileState> profiles = FirewallProfileState.ReadRegistry();
                Assert.Equal(new[] { "Domain", "Private", "Public" }, profiles.Select(p => p.Name).ToArray());
                Assert.Equal(new[] { false, true, false }, profiles.Select(p => p.OutboundBlock).ToArray());
                Assert.Equal(@"%systemroot%\fw.log", profiles[1].LogFile);
                // Three EnableFirewall values of 0 count as all off; a Standard value of 1 does
                // not.
                Assert.Equal(allOff, MilelixScanFacts.AllProfilesOff(profiles.Select(p => p.Enabled).ToList()));
            }
            // An empty list is not all off: with no profile known, nothing is judged off.
            Assert.False(MilelixScanFacts.AllProfilesOff(new List<bool>()));
        }

        [Fact]
        public void SystemEventsTellPowerLossFromServiceCrash()
        {
            // Every record comes from the Service Control Manager and is stamped now; records
            // differ only in event ID and message.
            Func<int, string, SystemEventRecord> record = (id, message) => new SystemEventRecord { Time = DateTime.Now, EventId = id, Source = "Service Control Manager", Message = message };
            SystemEventRecord crash = record(7031, "The MilelixDesk Service service terminated unexpectedly.");
            // A 7031 naming the client's service is relevant, a 7034 for another service is not,
            // and a 6008 is relevant even with an empty message.
            Assert.True(MilelixScanFacts.Relevant(crash));
            Assert.False(MilelixScanFacts.Relevant(record(7034, "The Print Spooler service terminated unexpectedly.")));
            Assert.True(MilelixScanFacts.Relevant(record(6008, "")));

            bool unexpected;
            // No events give no description.
            Assert.Null(MilelixScanFacts.DescribeSystemEvents(new List<SystemEventRecord>(), out unexpected));
            // 41 and 6008 come together with a 1074 restart started by a process. The result is
            // not an unexpected stop, and the executable from the 1074 message appears in the
            // description.
            string power = MilelixScanFacts.DescribeSystemEvents(new List<SystemEventRecord>
            {
                record(41, ""), record(6008, ""),
                record(1074, @"The process C:\Windows\system32\winlogon.exe (PC) has initiated the restart of computer PC.")
            }, out unexpected);
            Assert.False(unexpected);
            // 41 and 6008 tell of the same shutdown.
            Assert.Contains("با دکمه) 1 بار", power);
            Assert.Contains("winlogon.exe", power);
            // The service crash record alone sets unexpected.
            Assert.NotNull(MilelixScanFacts.DescribeSystemEvents(new List<SystemEventRecord> { crash }, out unexpected));
            Assert.True(unexpected);
        }

        [Fact]
        public void DnsRowOkWhenServerNamesResolve()
        {
            // The names are pointed at localhost for the test, so no query leaves this machine.
            string[] saved = (string[])MilelixScanFacts.DnsNames.Clone();
            // The entries of the shared static array are overwritten in place, since the check
            // reads that array.
            for (int i = 0; i < saved.Length; i++) MilelixScanFacts.DnsNames[i] = "localhost";
            try
            {
                DiagnosticResult row = Harness.Row(Harness.Checks(Harness.Engine(), "TestDnsNames"), "تبدیل نام سرورهای درسان (DNS)");
                Assert.Equal(DiagnosticLevel.Ok, row.Level);
            }
            finally
            {
                // Copies back into the same array instance instead of replacing it, so any holder
                // of the array sees the original names again.
                Array.Copy(saved, MilelixScanFacts.DnsNames, saved.Length);
            }
        }

        [Theory]
        [InlineData("answer", true)]
        [InlineData("none", false)]
        [InlineData("error", false)]
        [InlineData("slow", false)]
        public void ResolveTellsAddressesFromErrorsAndTimeOut(string kind, bool resolved)
        {
            // Depending on kind, the injected resolver throws a SocketException, returns no
            // address, sleeps 3 s, or answers with 127.0.0.5.
            Func<string, IPAddress[]> resolver = host =>
            {
                if (kind == "error") throw new SocketException(11001);
                if (kind == "slow") Thread.Sleep(3000);
                return kind == "none" ? new IPAddress[0] : new[] { IPAddress.Parse("127.0.0.5") };
            };
            Stopwatch watch = Stopwatch.StartNew();
            // With a 300 ms limit, the slow case must return long before the resolver finishes;
            // the 2 s bound checks that Resolve does not wait for it.
            string text = MilelixScanFacts.Resolve("id.dorsandesk.example", 300, resolver);
            Assert.True(watch.ElapsedMilliseconds < 2000, text);
            // Resolved tells a real answer from the texts for errors, empty answers and timeouts;
            // on an answer the text is the address itself.
            Assert.Equal(resolved, MilelixScanFacts.Resolved(text));
            if (resolved) Assert.Equal("127.0.0.5", text);
        }

        [Theory]
        [InlineData(true, true, "قطع سرویس در گذشته", false)]
        [InlineData(false, true, "اجرا نیست یا در دسترس نیست", true)]
        [InlineData(false, false, DiagnosticEngine.PortableTitle, false)]
        public void ServiceOverrideDrivesLogServiceRow(bool running, bool installed, string title, bool error)
        {
            DiagnosticEngine engine = Harness.Engine();
            // The overrides replace the service's real state, so the rows depend only on the
            // inline data.
            engine.ServiceRunningOverride = running;
            engine.ServiceInstalledOverride = installed;
            DiagnosticRun run = Harness.Begin(engine);
            Harness.Call(engine, "TestMilelixService");
            // A log line stamped with the current time reports the service not running. Running
            // and installed turns this into a past outage at Info; installed but stopped gives an
            // Error; not installed gives the portable row at Info.
            Harness.Call(engine, "FindLogSignals", "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] ERROR [src/ipc.rs:10] service not running\n");
            Assert.Equal(error ? DiagnosticLevel.Error : DiagnosticLevel.Info, run.Results.Single(r => r.Title.Contains(title)).Level);
        }

        [Fact]
        public void LogRepliesSettleSilentUdpProbes()
        {
            DiagnosticEngine engine = Harness.Engine();
            DiagnosticRun run = Harness.Begin(engine);
            run.Registration = new RegistrationScan();
            run.Registration.UdpReplies["127.0.0.10"] = DateTime.Now.AddHours(-1);
            run.Registration.UdpReplies["127.0.0.11"] = DateTime.Now.AddHours(-30);
            Func<string, EndpointConnectionState, EndpointProbeResult> probe = (address, state) => new EndpointProbeResult
            {
                Endpoint = new ServerEndpoint { ServerKind = "test", Address = address, Port = 21116, Protocol = EndpointProtocol.Udp },
                Level = DiagnosticLevel.Info,
                ConnectionState = state
            };
            run.EndpointProbes.Add(probe("127.0.0.10", EndpointConnectionState.Indeterminate));
            run.EndpointProbes.Add(probe("127.0.0.11", EndpointConnectionState.Indeterminate));
            run.EndpointProbes.Add(probe("127.0.0.10", EndpointConnectionState.Disconnected));
            Harness.Call(engine, "ApplyUdpLogEvidence");

            Assert.Equal(new[] { EndpointConnectionState.Connected, EndpointConnectionState.Indeterminate, EndpointConnectionState.Disconnected },
                run.EndpointProbes.Select(p => p.ConnectionState).ToArray());
            Assert.Equal(DiagnosticLevel.Ok, run.EndpointProbes[0].Level);
            string summary = Harness.Row(run, "جمع‌بندی پاسخ UDP").Finding;
            // The summary counts one answered probe, taken from the log, and one that is
            // unanswered or undecided.
            Assert.Contains("پاسخ‌دار 1 (1 از روی لاگ", summary);
            Assert.Contains("بی‌پاسخ و نامشخص 1", summary);
        }

        [Theory]
        [InlineData(1, "", "", "Warning", "نشانی سرور پروکسی خالی است")]
        [InlineData(1, "127.0.0.1:8080", "http://127.0.0.1/proxy.pac", "Info", "پروکسی دستی یا فایل تنظیم خودکار پروکسی برای حساب فعلی ویندوز فعال است")]
        [InlineData(0, null, null, "Ok", "فعال نیست")]
        public void WindowsProxyRowFollowsTheUsersInternetSettings(int enable, string server, string pac, string level, string said)
        {
            using (var settings = new MadeKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                // ProxyEnable is written only when it is 1, and the other values only when given.
                // The last case therefore leaves the key empty, and the row is Ok.
                if (enable == 1) settings.Key.SetValue("ProxyEnable", enable);
                if (server != null) settings.Key.SetValue("ProxyServer", server);
                if (pac != null) settings.Key.SetValue("AutoConfigURL", pac);
                // Enabled with an empty server gives a Warning; a server together with an
                // automatic configuration URL gives Info.
                DiagnosticResult row = Harness.Row(Harness.Checks(Harness.Engine(), "TestProxy"), "پروکسی ویندوز");
                Assert.Equal(level, row.Level.ToString());
                Assert.Contains(said, row.Finding);
            }
        }

        [Fact]
        public void RunningProtectedPlayerIsNamed()
        {
            string player = Path.Combine(Harness.TempFolder(), "spotplayer");
            // A copy of sleep named spotplayer runs for 60 s, so the check finds a process by that
            // name.
            File.Copy("/bin/sleep", player);
            using (Process running = Process.Start(new ProcessStartInfo(player, "60") { UseShellExecute = false }))
            {
                try
                {
                    DiagnosticResult row = Harness.Row(Harness.Checks(Harness.Engine(), "TestProtectedPlayers"), DiagnosticEngine.ProtectedPlayerStage);
                    Assert.Equal(DiagnosticLevel.Info, row.Level);
                    Assert.Contains("«spotplayer»", row.Finding);
                }
                finally
                {
                    // Killed even when an assertion fails; the using block then disposes the
                    // handle.
                    running.Kill();
                }
            }
        }

        [Fact]
        public void StorageRowFollowsTheReportsDrive()
        {
            string root = Harness.TempFolder();
            // Free space is read in MiB before and after the check, because it may change in
            // between; the reported figure must lie within that range.
            var drive = new DriveInfo(Path.GetPathRoot(root));
            long before = drive.AvailableFreeSpace / (1024L * 1024L);
            DiagnosticResult row = Harness.Row(Harness.Checks(new DiagnosticEngine("127.0.0.1", 1, 500, root, null), "TestStorage"), "فضای ذخیره‌سازی");
            long after = drive.AvailableFreeSpace / (1024L * 1024L);
            // The first run of digits in the finding is taken as the reported MiB.
            long reported = long.Parse(Regex.Match(row.Finding, @"\d+").Value);
            Assert.InRange(reported, Math.Min(before, after), Math.Max(before, after));
            // Thresholds: under 200 MiB is an Error, under 1024 a Warning, otherwise Ok; 500 MiB,
            // for example, is a Warning.
            Assert.Equal(reported < 200 ? DiagnosticLevel.Error : reported < 1024 ? DiagnosticLevel.Warning : DiagnosticLevel.Ok, row.Level);
        }
    }
}
