/*
 * The engine's run as the window starts it, the window itself, and the endpoint check against
 * listeners on this machine, also with «اتصال مستقیم به اینترنت» on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Tests that run the engine against this machine's own network and window. Each resets, in a
    /// finally block, the static engine and network settings it changes.
    /// </summary>
    public sealed class EngineRunTests
    {
        [Fact]
        public void RunWritesReportIntoRunFolder()
        {
            string root = Harness.TempFolder();
            // Port 1 on loopback and a log folder that does not exist: the report must carry a
            // log-folder Warning and an Error for losing every TCP target.
            var engine = new DiagnosticEngine("127.0.0.1", 1, 500, root, Path.Combine(root, "no-logs"));
            // Run with null performs the full run and writes the report file into a run folder of
            // its own under root.
            DiagnosticRun run = engine.Run(null);
            string report = File.ReadAllText(Path.Combine(run.RunFolder, DiagnosticEngine.ReportFile));
            Assert.Contains("[Warning] پوشه لاگ", report);
            Assert.Contains("[Error] ارتباط با همه مقاصد TCP قطع است", report);
        }

        [Fact]
        public void EndpointCheckReportsListeningAndClosedPorts()
        {
            // AddressMap is static, so the original map is kept and put back in finally.
            Dictionary<string, string> saved = MilelixNetworkSettings.AddressMap;
            MilelixNetworkSettings.AddressMap = MilelixNetworkSettings.ParseMap(
                "203.0.113.10=127.0.0.1 203.0.113.11=127.0.0.2 203.0.113.12=127.0.0.3 203.0.113.13=127.0.0.4");
            var tcp = new TcpListener(IPAddress.Parse("127.0.0.1"), 21116);
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 21116));
            // The thread echoes every datagram back to its sender so the UDP probe gets a reply.
            // Closing the client in finally makes Receive throw, which ends the loop, and
            // IsBackground keeps the thread from holding the process open.
            var answering = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] datagram = udp.Receive(ref from);
                        udp.Send(datagram, datagram.Length, from);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            try
            {
                tcp.Start();
                answering.Start();
                // The engine made with one argument puts its reports under DefaultReportsRoot,
                // which is cleared again in finally.
                DiagnosticEngine.DefaultReportsRoot = Harness.TempFolder();
                DiagnosticRun run = Harness.Checks(new DiagnosticEngine(1), "TestServerEndpoints");
                Assert.Equal(DiagnosticLevel.Ok, Harness.Row(run, "TCP سرور عادی — 127.0.0.1:21116").Level);
                Assert.Equal(DiagnosticLevel.Ok, Harness.Row(run, "UDP سرور عادی — 127.0.0.1:21116").Level);
                Assert.Equal(DiagnosticLevel.Error, Harness.Row(run, "TCP سرور عادی — 127.0.0.2:21116").Level);
                Assert.Equal(DiagnosticLevel.Warning, Harness.Row(run, "ارتباط با بخشی از مقاصد TCP قطع است").Level);
            }
            finally
            {
                tcp.Stop();
                udp.Close();
                DiagnosticEngine.DefaultReportsRoot = null;
                MilelixNetworkSettings.AddressMap = saved;
            }
        }

        [Fact]
        public void DirectInternetBindsToTheAdapterWithTheDefaultGateway()
        {
            // This machine's own pick: the first adapter up, not loopback or tunnel, with an IPv4
            // address and gateway.
            var card = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => new
                {
                    n.Name,
                    Gateway = n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                    Address = n.GetIPProperties().UnicastAddresses.Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                })
                .FirstOrDefault(n => n.Gateway && n.Address != null);
            // Port 0 lets the system choose a free port, which is read back from the started
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Direct internet mode stays on only for this run; finally turns it off so later
                // tests see the default.
                UnifiedDirect.Configure(true);
                DiagnosticRun run = Harness.Checks(new DiagnosticEngine("127.0.0.1", port, 500, Harness.TempFolder(), null), "TestNetwork");
                string used = Harness.Row(run, "اتصال ابزار").Finding;
                // When no adapter qualifies, the row reports that none was found. Otherwise it
                // names the card and the IPv4 address picked above.
                if (card == null) Assert.Contains("کارت شبکهٔ فیزیکی با دروازهٔ خروجی پیدا نشد", used);
                else Assert.Contains("«" + card.Name + "» با نشانی " + card.Address, used);
                // The probe of the local listener must still succeed with direct mode on.
                Assert.Equal(DiagnosticLevel.Ok, Harness.Row(run, "TCP سرور آزمایشی — 127.0.0.1:" + port).Level);
            }
            finally
            {
                listener.Stop();
                UnifiedDirect.Configure(false);
            }
        }

        [Fact]
        public void WindowRunsTheEngineAndShowsRowsAndFolder()
        {
            // Reports go to a temp folder, and the setting is cleared in finally.
            DiagnosticEngine.DefaultReportsRoot = Harness.TempFolder();
            try
            {
                using (var window = new MainForm())
                {
                    window.Show();
                    // The start button is found by its text within the window's single flow panel;
                    // the folder box and the row list are the window's only TextBox and ListView.
                    Button start = window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "اجرا");
                    TextBox folder = window.Controls.OfType<TextBox>().Single();
                    start.PerformClick();
                    var clock = Stopwatch.StartNew();
                    // DoEvents keeps the window handling its messages while the run proceeds.
                    // Polling stops when the folder box fills or after two minutes.
                    while (folder.Text.Length == 0 && clock.Elapsed < TimeSpan.FromMinutes(2))
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    Assert.True(File.Exists(Path.Combine(folder.Text, DiagnosticEngine.ReportFile)));
                    ListView rows = window.Controls.OfType<ListView>().Single();
                    Assert.NotEmpty(rows.Items);
                    // The button is enabled again once the run has ended.
                    Assert.True(start.Enabled);
                }
            }
            finally
            {
                DiagnosticEngine.DefaultReportsRoot = null;
            }
        }
    }
}
