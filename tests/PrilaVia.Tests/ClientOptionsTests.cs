/*
 * The client's options and copies on this computer: copies running side by side (made processes),
 * the echo option and the incoming limits (made option files), the card behind the ID (made
 * registry values and config file) and the card the service went out through (made facts).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Tests that change environment variables, the registry or running processes. Each restores
    /// what it changed in a finally block, and Harness turns off parallel test runs, so these
    /// changes never overlap.
    /// </summary>
    public sealed class ClientOptionsTests
    {
        /// <summary>
        /// Registry path under HKLM where the hand-set card test makes its own subkeys and later
        /// deletes them.
        /// </summary>
        private const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Points ApplicationData and LocalApplicationData at root/roaming and root/local (root null:
        /// a new temp folder), writes the named files into the client's config folder, runs the
        /// checks and restores the variables.
        /// </summary>
        private static DiagnosticRun WithConfig(string root, Dictionary<string, string> files, params string[] checks)
        {
            // With no root given, a fresh temp folder keeps each call's config apart from every
            // other call's.
            root = root ?? Harness.TempFolder();
            // The old values are kept so the finally block can put them back; setting a variable
            // to null there removes it again.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                // Redirecting these two variables moves the folders that the client's config and
                // data are looked up in, so the checks read only the files written below.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
                // The option files go into the folder of the first system location. The assertion
                // stops the test before it can write into a real config folder if the redirection
                // did not take effect.
                string folder = Path.GetDirectoryName(MilelixAppConfig.SystemLocations()[0].Path);
                Assert.StartsWith(root, folder);
                Directory.CreateDirectory(folder);
                // A null map writes no files at all, which is how tests reach the no-option-file
                // case.
                foreach (var file in files ?? new Dictionary<string, string>())
                    File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
                // The checks must run here, while the variables still point at root; the finally
                // block restores them only after the run has finished.
                return Harness.Checks(Harness.Engine(), checks);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        /// <summary>
        /// Wraps the given lines under an [options] header, in a map holding the one option file,
        /// ready for WithConfig.
        /// </summary>
        private static Dictionary<string, string> Options(string lines)
        {
            return new Dictionary<string, string> { { MilelixAppConfig.OptionFile, "[options]\n" + lines } };
        }

        [Fact]
        public void OlderCopyRunningBesideNewerWarnsAndIdleOlderFolderIsInfo()
        {
            // The engine's assembly is copied as the first copy's executable and the core library
            // as the second copy's. Their file versions, read below, are what the finding must
            // show for each folder.
            string oldPe = typeof(DiagnosticEngine).Assembly.Location;
            string newPe = typeof(object).Assembly.Location;
            var started = new List<Process>();
            string root = Harness.TempFolder();
            try
            {
                // The old copy lies in the portable folder, so it is still found once it stops.
                var folders = new List<string> { Path.Combine(root, "local", "dorsandesk"), Path.Combine(Harness.TempFolder(), "dorsandesk") };
                // Index 0 is the older copy, in the portable folder. Index 1 is the newer copy, in
                // an unrelated temp folder where it is known only from its running process.
                for (int i = 0; i < 2; i++)
                {
                    string folder = folders[i];
                    string pe = i == 0 ? oldPe : newPe;
                    Directory.CreateDirectory(folder);
                    // dorsandesk.exe only supplies the version. The copy of sleep named dorsandesk
                    // is the process that the check sees running from that folder.
                    File.Copy(pe, Path.Combine(folder, "dorsandesk.exe"));
                    File.Copy("/bin/sleep", Path.Combine(folder, "dorsandesk"));
                    // The argument 60 keeps both copies running through the first check;
                    // UseShellExecute false starts the file directly.
                    started.Add(Process.Start(new ProcessStartInfo(Path.Combine(folder, "dorsandesk"), "60") { UseShellExecute = false }));
                }
                string oldVersion = FileVersionInfo.GetVersionInfo(oldPe).FileVersion;
                string newVersion = FileVersionInfo.GetVersionInfo(newPe).FileVersion;

                // With both copies running, the row is a Warning that names each version with its
                // folder.
                DiagnosticResult both = Harness.Row(WithConfig(root, null, "TestOldCopies"), "دو نسخهٔ درسان‌دسک روی یک رایانه");
                Assert.Equal(DiagnosticLevel.Warning, both.Level);
                Assert.Contains(oldVersion + " از " + folders[0], both.Finding);
                Assert.Contains(newVersion + " از " + folders[1], both.Finding);

                // Waiting for exit makes sure the process list no longer shows the old copy when
                // the check runs again.
                started[0].Kill();
                started[0].WaitForExit();
                DiagnosticResult idle = Harness.Row(WithConfig(root, null, "TestOldCopies"), "دو نسخهٔ درسان‌دسک روی یک رایانه");
                // Only the newer copy runs now. The older one is still found through its portable
                // folder and is reported at Info, with its version in parentheses.
                Assert.Equal(DiagnosticLevel.Info, idle.Level);
                Assert.Contains(folders[0] + " (" + oldVersion + ")", idle.Finding);
            }
            finally
            {
                // Kills whichever copy is still up, even when an assertion failed, and disposes
                // each handle.
                foreach (Process p in started)
                {
                    if (!p.HasExited) p.Kill();
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies as "version:r" (running) or "version" (idle); "-" is a copy without a version.
        /// </summary>
        [Theory]
        [InlineData("1.2.0:r 1.2.0:r", false, "")]
        [InlineData("1.2.0:r 1.3.0", false, "")]
        [InlineData("1.3.0:r 1.2.0 -", false, "1.2.0")]
        [InlineData("1.3.0:r 1.2.0:r 1.1.0", true, "1.1.0")]
        [InlineData("-:r 1.2.0:r", false, "")]
        public void CopiesArePlannedByVersionAndRunning(string copies, bool warns, string idle)
        {
            // Each space-separated token becomes a candidate in folder C:\copyN, numbered by
            // position. The part before the colon is the version, or null for "-", and a trailing
            // :r marks the copy as running.
            List<CopyCandidate> gathered = copies.Split(' ').Select((c, i) => new CopyCandidate
            {
                Folder = "C:\\copy" + i,
                Version = c.Split(':')[0] == "-" ? null : c.Split(':')[0],
                Running = c.EndsWith(":r")
            }).ToList();
            // In "1.3.0:r 1.2.0:r 1.1.0" two different versions run at once, so Detect warns. Two
            // running copies of the same 1.2.0 give no warning, and neither does a running copy
            // without a version.
            CopyPlan plan = MilelixOldCopies.Plan(gathered);
            Assert.Equal(warns, MilelixOldCopies.Detect(plan) != null);
            // string.Join would write a null version as an empty item. So the exact "1.2.0"
            // expected for "1.3.0:r 1.2.0 -" shows that the versionless idle copy is left out of
            // Idle. The idle 1.3.0 beside a running 1.2.0 is not listed either.
            Assert.Equal(idle, string.Join(" ", plan.Idle.Select(c => c.Version)));
        }

        /// <summary>
        /// The option value may be in single or double quotes. A value other than Y or N, or no
        /// option at all, gives no echo row, which is compared here as null.
        /// </summary>
        [Theory]
        [InlineData("EchoOption = 'N'", "Info")]
        [InlineData("EchoOption = \"Y\"", "Ok")]
        [InlineData("EchoOption = 'maybe'", null)]
        [InlineData("", null)]
        public void EchoRowFollowsTheOption(string line, string level)
        {
            DiagnosticResult row = Harness.Row(WithConfig(null, Options(line), "TestEchoOption"), "کاهش پژواک صدا");
            Assert.Equal(level, row == null ? null : row.Level.ToString());
        }

        [Fact]
        public void EachNonDefaultOptionGivesALimitRowAndAClosingRow()
        {
            // Six options are set. Only whitelist, approve-mode and enable-audio = 'N' yield limit
            // rows; enable-keyboard = 'Y', the unknown verification-method value and lang give
            // none.
            DiagnosticRun run = WithConfig(null, Options("whitelist = '10.0.0.5'\napprove-mode = 'click'\nenable-audio = 'N'\n"
                + "enable-keyboard = 'Y'\nverification-method = 'odd'\nlang = 'en'"), "TestIncomingLimits");
            // Limit rows are the results whose title begins with the engine's prefix; the rest of
            // each title names the option.
            List<DiagnosticResult> limits = run.Results.Where(r => r.Title.StartsWith(DiagnosticEngine.IncomingRowPrefix)).ToList();
            Assert.Equal(new[] { "فهرست IP مجاز", "روش پذیرفتن اتصال", "صدا" },
                limits.Select(r => r.Title.Substring(DiagnosticEngine.IncomingRowPrefix.Length)));
            // The whitelist and approve-mode rows are Warnings and the audio row is Info, in this
            // order.
            Assert.Equal(new[] { DiagnosticLevel.Warning, DiagnosticLevel.Warning, DiagnosticLevel.Info }, limits.Select(r => r.Level).ToArray());
            Assert.Contains("10.0.0.5", limits[0].Finding);
            Assert.Contains("«Settings → Security»", limits[2].Solution);
            Assert.Contains("«Audio»", limits[2].Solution);
            // The closing row sums up the limits: it is Info, and its finding starts with their
            // count, here 3.
            DiagnosticResult closing = Harness.Row(run, "محدودیت‌های اتصال ورودی");
            Assert.Equal(DiagnosticLevel.Info, closing.Level);
            Assert.StartsWith("3 ", closing.Finding);
        }

        [Theory]
        [InlineData("stop-service = 'N'\nenable-keyboard = 'Y'", "Ok")]
        [InlineData(null, null)]
        public void DefaultOptionsGiveTheOkRowAndNoFileGivesNone(string lines, string level)
        {
            // A null lines value writes no option file at all, which differs from an empty
            // [options] section.
            DiagnosticRun run = WithConfig(null, lines == null ? null : Options(lines), "TestIncomingLimits");
            DiagnosticResult row = Harness.Row(run, "محدودیت‌های اتصال ورودی");
            // stop-service = 'N' and enable-keyboard = 'Y' yield no limit, so the closing row is
            // Ok; without a file there is no closing row.
            Assert.Equal(level, row == null ? null : row.Level.ToString());
            // The technical entry for the incoming limit appears only when the file is missing, so
            // its presence is compared with lines being null.
            Assert.Equal(lines == null, run.Technical.Any(t => t.Name == "محدودیت اتصال ورودی"));
        }

        [Fact]
        public void HandSetCardAddressAndForeignStoredIdGiveRows()
        {
            var made = new List<string>();
            try
            {
                // For each network interface of this machine, a made subkey pairs the interface's
                // Id with a hand-set NetworkAddress value. Whichever card the check settles on
                // therefore has a hand-set address.
                using (RegistryKey root = Registry.LocalMachine.CreateSubKey(NetClass))
                {
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // A random name keeps the subkeys apart from existing ones. Each name is
                        // recorded, so the finally block deletes only what was made.
                        string name = "prilavia-" + Guid.NewGuid().ToString("N");
                        using (RegistryKey key = root.CreateSubKey(name))
                        {
                            key.SetValue("NetCfgInstanceId", nic.Id);
                            key.SetValue("NetworkAddress", "02AABBCCDDEE");
                        }
                        made.Add(name);
                    }
                }
                // The config file holds id = '123' before the [options] section; the hint row
                // quotes that stored ID in parentheses.
                DiagnosticRun run = WithConfig(null, new Dictionary<string, string> { { "MilelixDesk.toml", "id = '123'\n[options]\n" } }, "TestCloneMac");
                DiagnosticResult hand = Harness.Row(run, "آدرس دستی کارت شبکه (شناسهٔ تکراری در ویندوز کلون‌شده)");
                Assert.Equal(DiagnosticLevel.Warning, hand.Level);
                DiagnosticResult hint = Harness.Row(run, "شناسهٔ ذخیره‌شده و کارت شبکه");
                Assert.Contains("(123)", hint.Finding);
            }
            finally
            {
                // The key is opened for writing so the made subkeys can be deleted.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(NetClass, true))
                    foreach (string name in made) root.DeleteSubKeyTree(name);
            }
        }

        private static MacCard Card(string name, string mac, bool up)
        {
            // The dash-separated hex text is parsed byte by byte into Address, so MacText and
            // Address describe the same address.
            return new MacCard { Name = name, MacText = mac, Address = mac.Split('-').Select(b => Convert.ToByte(b, 16)).ToArray(), Up = up };
        }

        [Theory]
        [InlineData("00-15-5D-12-34-56", "487732310", "Hyper-V")]
        [InlineData("08-00-27-FF-FF-FF", "134217727", "VirtualBox")]
        [InlineData("02-FC-00-00-00-01", "1", null)]
        public void TheUpCardGivesTheIdAndVirtualMake(string mac, string id, string model)
        {
            // A down card with another address comes first, yet the assessment takes the up card,
            // and the expected ID and virtual make follow from that card's address. The third
            // address matches no make, so VmModel is null.
            CloneMacState state = MilelixCloneMac.Assess(new List<MacCard> { Card("down", "00-50-56-00-00-09", false), Card("up", mac, true) });
            Assert.Equal("up", state.Card.Name);
            Assert.Equal(id, state.Id);
            Assert.Equal(model, state.VmModel);
        }

        [Theory]
        [InlineData("1", false)]
        [InlineData("9", false)]
        [InlineData("my-office", false)]
        [InlineData("777", true)]
        public void StoredIdHintOnlyWhenNoCardMakesIt(string stored, bool hint)
        {
            var cards = new List<MacCard> { Card("up", "02-FC-00-00-00-01", true), Card("other", "02-FC-00-00-00-09", false) };
            CloneMacState state = MilelixCloneMac.Assess(cards);
            // Stored IDs 1 and 9 match the last bytes of the two cards' addresses and give no
            // hint. The non-numeric my-office gives no hint either; only 777 yields one.
            Assert.Equal(hint, MilelixIdReset.CloneHint(stored, state, cards) != null);
        }

        private static CardAdapter Adapter(string name, NetworkInterfaceType type, string address, string gateway)
        {
            // Each adapter is up with one address; a null gateway leaves it without one.
            var card = new CardAdapter { Name = name, Type = type, Up = true, Gateway = gateway == null ? null : IPAddress.Parse(gateway) };
            card.Addresses.Add(IPAddress.Parse(address));
            return card;
        }

        [Theory]
        [InlineData("[health] tcp_connected local_addr=10.8.0.2:50123", "VPN")]
        [InlineData("local_addr=10.8.0.2\nlocal_addr=192.168.1.5:1234", null)]
        [InlineData("local_addr=127.0.0.1:1080", null)]
        [InlineData("local_addr=172.16.0.9:1234", null)]
        [InlineData("no address here", null)]
        public void ServiceOutThroughAnotherCardWarns(string lines, string wrong)
        {
            var adapters = new List<CardAdapter>
            {
                Adapter("tunnel", NetworkInterfaceType.Tunnel, "10.9.0.1", "10.9.0.254"),
                Adapter("VPN", NetworkInterfaceType.Ethernet, "10.8.0.2", null),
                Adapter("Wi-Fi", NetworkInterfaceType.Wireless80211, "192.168.1.5", "192.168.1.1"),
                Adapter("lo", NetworkInterfaceType.Loopback, "127.0.0.1", null)
            };
            IPAddress chosen;
            Assert.Equal("Wi-Fi", MilelixCardSelection.Pick(adapters, out chosen).Name);
            // A local_addr on the VPN adapter gives a message naming the adapter and its address.
            // No message comes from a later Wi-Fi address, the loopback address, an address on no
            // adapter, or a line without an address.
            string message = MilelixWrongCard.Detect(adapters, lines.Split('\n').ToList());
            Assert.Equal(wrong != null, message != null);
            if (wrong != null) Assert.Contains("«" + wrong + "» (نشانی 10.8.0.2)", message);
        }

        [Fact]
        public void WrongCardCheckListsTheAdaptersOfThisComputer()
        {
            DiagnosticRun run = Harness.Checks(Harness.Engine(), "TestWrongCard");
            Assert.DoesNotContain(run.Technical, t => t.Name == "فهرست کارت‌های شبکه خوانده نشد" || t.Name == "بررسی کارت شبکهٔ سرویس کامل نشد");
            // Expects one technical entry per non-loopback interface of this machine, and neither
            // failure entry.
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Count(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback),
                run.Technical.Count(t => t.Name == "کارت شبکه"));
        }
    }
}
