/*
 * Registration with the ID server, the connection path and the remote devices' versions, read
 * from made client log lines through the engine's own checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Builds client-style log text, runs it through one engine step and checks which rows come
    /// out, with their levels and wording. Signals fills the run's InstalledVersion and
    /// Registration, then calls FindLogSignals, as TestLogs would have done. The connection-path
    /// tests call AnalyzeConnectionPath directly, and the peer-version test writes the text to a
    /// file and runs the TestPeerVersions check on that folder. Every engine gets its own new temp
    /// root.
    /// </summary>
    public sealed class RegistrationTests
    {
        // Lines in the client's layout, "|"-separated, one minute apart and ending a minute ago.
        private static string Log(string lines, int hoursAgo = 0)
        {
            // Each "|" part becomes one log line.
            string[] parts = lines.Split('|');
            // Lines start one minute per part before the end point, so they end a minute ago. With
            // three parts and hoursAgo 0, the lines are stamped now-3, now-2 and now-1 minutes.
            DateTime start = DateTime.Now.AddHours(-hoursAgo).AddMinutes(-parts.Length);
            // Any part that contains "failed", such as tcp_connect_failed, is logged at ERROR;
            // every other part is logged at INFO.
            return string.Join("\n", parts.Select((p, i) => "[" + start.AddMinutes(i).ToString("yyyy-MM-dd HH:mm:ss.ffffff")
                + " +03:30] " + (p.Contains("failed") ? "ERROR" : "INFO") + " [src/rendezvous_mediator.rs:120] " + p)) + "\n";
        }

        private static DiagnosticEngine Engine(string logFolder = null)
        {
            string root = Harness.TempFolder();
            // With no log folder given, the engine points at a "no-logs" path under the root,
            // which nothing here creates.
            return new DiagnosticEngine("127.0.0.1", 1, 400, root, logFolder ?? Path.Combine(root, "no-logs"));
        }

        // The rows FindLogSignals gives for the log, with the scan TestLogs would have set.
        private static DiagnosticRun Signals(string text, Version installed = null)
        {
            DiagnosticEngine engine = Engine();
            DiagnosticRun run = Harness.Begin(engine);
            // The version and the parsed registration are set before FindLogSignals, because the
            // rows being tested depend on them.
            run.InstalledVersion = installed;
            run.Registration = RegistrationLog.Parse(text);
            Harness.Call(engine, "FindLogSignals", text);
            return run;
        }

        /// <summary>
        /// Ok and Pushed differ only in their result field, so a test's outcome comes from the
        /// result alone.
        /// </summary>
        private const string Ok = "[health] registration_result server=127.0.0.1:21116 transport=udp result=OK";
        private const string Pushed = "[health] registration_result server=127.0.0.1:21116 transport=udp result=TOO_FREQUENT";

        [Theory]
        [InlineData(Ok, "وضعیت ثبت شناسه در سرور", "Ok")]
        [InlineData(Ok + "|" + Pushed, "پاسخ «تکرار زیاد» از سرور شناسه (TOO_FREQUENT)", "Info")]
        // Pushbacks with registrations between them: another computer takes turns with the same ID.
        [InlineData(Pushed + "|" + Ok + "|" + Pushed + "|" + Ok + "|" + Pushed, "احتمال شناسهٔ تکراری روی رایانهٔ دیگر (TOO_FREQUENT)", "Warning")]
        [InlineData("[health] tcp_handshake_failed server=127.0.0.1:21116|[health] tcp_handshake_failed server=127.0.0.1:21116|[health] tcp_handshake_failed server=127.0.0.1:21116",
            "ثبت از راه TCP با سرور سازگار نیست", "Warning")]
        [InlineData("[health] tcp_connect_failed server=127.0.0.1:21116|[health] tcp_connect_failed server=127.0.0.1:21116|[health] tcp_connect_failed server=127.0.0.1:21116",
            "ثبت در سرور انجام نمی‌شود", "Warning")]
        // UDP answers stop while TCP still registers: replies are lost on the way back.
        [InlineData(Ok + "|[health] registration_timeout server=127.0.0.1:21116 transport=udp consecutive_failures=1|[health] registration_timeout server=127.0.0.1:21116 transport=udp consecutive_failures=2"
            + "|[health] registration_timeout server=127.0.0.1:21116 transport=udp consecutive_failures=3|[health] registration_result server=127.0.0.1:21116 transport=tcp result=OK",
            "پاسخ سرورهای dalmeza به این رایانه نمی‌رسد", "Warning")]
        [InlineData("[health] tcp_connect_failed server=a:1|[health] local_address_changed from=10.0.0.5 to=192.168.1.7|" + Ok, "تغییر کارت یا نشانی شبکه", "Info")]
        [InlineData(Ok + "|[health] update_check offered=10.8.0 running=10.9.1", "سرور به‌روزرسانی نسخهٔ قدیمی‌تر اعلام می‌کند", "Warning")]
        public void RegistrationLinesGiveTheirRow(string lines, string title, string level)
        {
            DiagnosticRun run = Signals(Log(lines));
            DiagnosticResult row = Harness.Row(run, title);
            Assert.True(row != null, string.Join(" / ", run.Results.Select(r => r.Title)));
            Assert.Equal(level, row.Level.ToString());
        }

        // The server forgets an ID whose refresh fails three times in a row.
        [Theory]
        [InlineData(2, true)]
        [InlineData(3, false)]
        public void RegistrationLapsesAfterThreeFailures(int failures, bool registered)
        {
            // One OK registration followed by two or three TCP connect failures: two still leave
            // the ID registered, and three make it lapse.
            DiagnosticRun run = Signals(Log(Ok + string.Concat(Enumerable.Repeat("|[health] tcp_connect_failed server=a:1", failures))));
            // Exactly one of the two rows must be present: the status row or the lapse row.
            Assert.Equal(registered, Harness.Row(run, "وضعیت ثبت شناسه در سرور") != null);
            Assert.Equal(!registered, Harness.Row(run, "ثبت در سرور انجام نمی‌شود") != null);
        }

        [Fact]
        public void RejectedIdTurnsNetworkRowsIntoItsConsequence()
        {
            // An OK registration, then UUID_MISMATCH, then a refused TCP connect, with version
            // 10.1.0 installed.
            DiagnosticRun run = Signals(Log(Ok + "|[health] registration_result server=127.0.0.1:21116 transport=udp result=UUID_MISMATCH"
                + "|[health] tcp_connect_failed server=127.0.0.1:21116 error=connection refused"), new Version(10, 1, 0));
            DiagnosticResult rejected = Harness.Row(run, "شناسه روی سرور پذیرفته نمی‌شود");
            Assert.Equal(DiagnosticLevel.Error, rejected.Level);
            Assert.Contains("UUID_MISMATCH", rejected.Finding);
            // The solution must name the minimum client version.
            Assert.Contains(DiagnosticEngine.MinimumMilelixDeskVersionText, rejected.Solution);
            // Once the ID is rejected, the normal registration status row no longer appears.
            Assert.Null(Harness.Row(run, "وضعیت ثبت شناسه در سرور"));
            // Rows that follow from the rejection carry this title suffix, and each must drop to
            // Info.
            List<DiagnosticResult> consequences = run.Results.Where(r => r.Title.EndsWith("(پیامد ردشدن شناسه)")).ToList();
            Assert.NotEmpty(consequences);
            Assert.All(consequences, r => Assert.Equal(DiagnosticLevel.Info, r.Level));
        }

        [Theory]
        [InlineData("800,1200,2500", "مسیر اتصال", "Ok", "۳ اتصال")]
        [InlineData("800,4000,5200", "سرعت برقراری اتصال", "Warning", "۴ ثانیه")]
        public void ConnectionPathRow(string setupMs, string title, string level, string shown)
        {
            DiagnosticEngine engine = Engine();
            DiagnosticRun run = Harness.Begin(engine);
            // Each case has three direct setups and one transport=none attempt that took 30000 ms.
            Harness.Call(engine, "AnalyzeConnectionPath", Log(string.Join("|", setupMs.Split(',').Select(ms => "[connect-summary] peer=123 transport=direct setup_ms=" + ms))
                + "|[connect-summary] peer=123 transport=none setup_ms=30000"));
            DiagnosticResult row = Harness.Row(run, title);
            Assert.Equal(level, row.Level.ToString());
            // In the first case, "۳ اتصال" means three connections. In the second, of 800, 4000
            // and 5200 ms only 4000 ms matches the four seconds expected.
            Assert.Contains(shown, row.Finding);
        }

        [Fact]
        public void RelayThatDoesNotAnswerGivesWarning()
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            listener.Start();
            try
            {
                string up = "127.0.0.2:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                DiagnosticEngine engine = Engine();
                DiagnosticRun run = Harness.Begin(engine);
                Harness.Call(engine, "AnalyzeConnectionPath", Log("[connect-summary] peer=1 transport=relay setup_ms=900 relay=127.0.0.3:1"
                    + "|[connect-summary] peer=2 transport=relay setup_ms=700 relay=" + up));
                DiagnosticResult row = Harness.Row(run, "دسترسی به سرور واسط اتصال");
                Assert.Equal(DiagnosticLevel.Warning, row.Level);
                Assert.Contains("127.0.0.3:1", row.Finding);
                // Only the relay that does not answer may be named in the finding.
                Assert.DoesNotContain(up, row.Finding);
            }
            finally
            {
                // The listener is stopped in finally, so its port is freed even when an assert
                // fails.
                listener.Stop();
            }
        }

        [Fact]
        public void PeerVersionRowsFromTheLogFolder()
        {
            string folder = Harness.TempFolder();
            // Peer 555 is written 30 hours back; the other block ends a minute ago.
            File.WriteAllText(Path.Combine(folder, "dorsandesk_rCURRENT.log"),
                Log("[connect-result] peer=555 result=FAILED version=11.0.1", 30)
                + Log("[connect-result] peer=111 result=OLD_HOST version=1.2.0|[connect-result] peer=222 result=OK version=11.0.1"
                    + "|[connect-result] peer=333 result=OFFLINE|[lan-discovery] peer=444 version=9.0.0"));
            DiagnosticRun run = Harness.Checks(Engine(folder), "TestPeerVersions");
            // Peer 111 is refused as OLD_HOST running 1.2.0, so it gets a Warning that asks for
            // the remote device to be updated.
            DiagnosticResult old = Harness.Row(run, "نسخهٔ دستگاه مقصد 111");
            Assert.Equal(DiagnosticLevel.Warning, old.Level);
            Assert.Contains("دستگاه مقصد باید", old.Solution);
            // Peer 444 is seen only through LAN discovery at version 9.0.0, which gives an Info
            // row.
            Assert.Equal(DiagnosticLevel.Info, Harness.Row(run, "نسخهٔ دستگاه مقصد 444").Level);
            // Up to date, only off, or older than the window: no row.
            Assert.Equal(2, run.Results.Count(r => r.Title.StartsWith("نسخهٔ دستگاه مقصد")));
        }
    }
}
