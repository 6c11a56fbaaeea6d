/*
 * The log collection and log-rule jobs of TestLogs on made log folders: a full run over the
 * look-back window, a run after «پاک‌سازی خطاهای قبلی» that reads only new lines, and the verdicts
 * that tell recent hits, old hits and a short cut the client healed by registering again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public sealed class LogTests
    {
        /// <summary>A line in the client's layout, stamped with the given local time.</summary>
        private static string Line(DateTime time, string level, string message)
        {
            return "[" + time.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + " +03:30] "
                + level + " [src/client.rs:42] " + message + "\n";
        }

        private static string Write(string folder, string name, DateTime written, params string[] lines)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(lines));
            File.SetLastWriteTime(path, written);
            return path;
        }

        private static DiagnosticEngine Engine(string root, string logs, LogScanBaseline baseline = null)
        {
            return new DiagnosticEngine("127.0.0.1", 1, 500, Path.Combine(root, "reports"), logs, baseline);
        }

        private static DiagnosticResult Row(DiagnosticRun run, string title, DiagnosticLevel level)
        {
            DiagnosticResult row = Harness.Row(run, title);
            Assert.True(row != null, "no row " + title + " in: " + string.Join(" | ", run.Results.Select(r => r.Title)));
            Assert.Equal(level, row.Level);
            return row;
        }

        [Fact]
        public void FullRunCopiesWindowLogsAndJudgesRuleHitsByAge()
        {
            string root = Harness.TempFolder();
            string logs = Path.Combine(root, "log");
            DateTime now = DateTime.Now;
            string main = Write(logs, "dorsandesk_rCURRENT.log", now.AddMinutes(-10),
                Line(now.AddHours(-5), "ERROR", "d3d11 present error: dxgi_error_device_removed"),
                Line(now.AddMinutes(-40), "ERROR", "connect 203.0.113.10:21116: connection refused"),
                Line(now.AddMinutes(-10), "ERROR", "read from peer: connection reset by peer"));
            // A log of the same name in a subfolder gets its own copy.
            string sideLog = Write(logs, Path.Combine("cm", "dorsandesk_rCURRENT.log"), now.AddMinutes(-15),
                Line(now.AddMinutes(-15), "INFO", "connection manager started"));
            // A settings echo names a proxy error but records no event.
            Write(logs, Path.Combine("server", "server_rCURRENT.log"), now.AddMinutes(-20),
                Line(now.AddMinutes(-25), "WARN", "options: {\"proxy-url\":\"http://10.0.0.1:8080\",\"proxy-error-retry\":\"3\"}"),
                Line(now.AddMinutes(-20), "INFO", "[rendezvous-health] registration_result server=127.0.0.10:21116 transport=udp result=OK"));
            // The codec check writes the same log on every run: only its newest is kept.
            foreach (int minutes in new[] { 50, 40, 30 })
            {
                Write(logs, Path.Combine("check-hwcodec-config", "codec-" + minutes + ".log"), now.AddMinutes(-minutes),
                    Line(now.AddMinutes(-minutes), "INFO", "codec check done"));
            }
            Write(logs, "crash_report.dmp", now.AddMinutes(-5), "MDMP");
            // Outside the window: the window's file that made the ID is still read, another is not.
            Write(logs, "dorsandesk_r2020-01-01.log", now.AddDays(-3), Line(now.AddDays(-3), "INFO", "Generated id 123456789"));
            Write(logs, Path.Combine("tray", "tray.log"), now.AddDays(-3), Line(now.AddDays(-3), "ERROR", "connection refused"));

            DiagnosticRun run = Harness.Checks(Engine(root, logs), "TestLogs");

            Assert.StartsWith("5 فایل از 6 فایل", Row(run, "آماده‌سازی لاگ‌ها", DiagnosticLevel.Ok).Finding);
            Row(run, "تازگی لاگ", DiagnosticLevel.Ok);
            Row(run, "قطع‌شدن ارتباط در لاگ", DiagnosticLevel.Warning);
            Row(run, "خطای کارت گرافیک یا درایور در لاگ (در گذشته)", DiagnosticLevel.Info);
            Row(run, "ردشدن اتصال در لاگ (قطع کوتاه، برطرف شد)", DiagnosticLevel.Info);
            Assert.DoesNotContain(run.Results, r => r.Title.StartsWith("خطای پروکسی", StringComparison.Ordinal));
            string copies = Path.Combine(run.RunFolder, "logs");
            Assert.Equal(new[] { "check-hwcodec-config-codec-30.log", "cm-dorsandesk_rCURRENT.log", "dorsandesk_r2020-01-01.log", "dorsandesk_rCURRENT.log", "server-server_rCURRENT.log" },
                Directory.GetFiles(copies).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(File.ReadAllText(main), File.ReadAllText(Path.Combine(copies, "dorsandesk_rCURRENT.log")));
            Assert.Equal(File.ReadAllText(sideLog), File.ReadAllText(Path.Combine(copies, "cm-dorsandesk_rCURRENT.log")));
            Assert.Contains(run.Technical, t => t.Name.Contains("hwcodec") && t.Value == "2");
            Assert.Contains(run.Technical, t => t.Value.Contains("dorsandesk_r2020-01-01.log") && t.Value.Contains("Reason=identity"));
        }

        [Fact]
        public void AfterCleanupOnlyNewLinesAreRead()
        {
            string root = Harness.TempFolder();
            string logs = Path.Combine(root, "log");
            DateTime now = DateTime.Now;
            string oldPart = Line(now.AddMinutes(-20), "ERROR", "d3d11 present error: dxgi_error_device_removed");
            // The client touched the file at the cleanup moment without adding a line.
            string path = Write(logs, "dorsandesk_rCURRENT.log", now.AddMinutes(1), oldPart);
            var capture = typeof(DiagnosticEngine).GetMethod("CaptureLogBaseline",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var baseline = (LogScanBaseline)capture.Invoke(null, new object[] { logs });

            DiagnosticRun quiet = Harness.Checks(Engine(root, logs, baseline), "TestLogs");
            Row(quiet, "پاک‌سازی خطاهای قبلی", DiagnosticLevel.Info);

            string newPart = Line(DateTime.Now, "ERROR", "read from peer: connection reset by peer");
            File.AppendAllText(path, newPart);
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(2));
            DiagnosticRun fresh = Harness.Checks(Engine(root, logs, baseline), "TestLogs");

            Row(fresh, "ثبت لاگ تازه", DiagnosticLevel.Ok);
            Row(fresh, "قطع‌شدن ارتباط در لاگ", DiagnosticLevel.Warning);
            Assert.DoesNotContain(fresh.Results, r => r.Title.StartsWith("خطای کارت گرافیک", StringComparison.Ordinal));
            Assert.Equal(newPart, File.ReadAllText(Path.Combine(fresh.RunFolder, "logs", "dorsandesk_rCURRENT-after-cleanup.log")));
        }

        [Theory]
        // A network failure after which the client registered again healed itself.
        [InlineData("connection-reset", -30, -20, true, "Blip")]
        // Registered before the failure: the failure is the present state.
        [InlineData("connection-reset", -20, -30, true, "Warning")]
        // A registration says nothing of the graphics.
        [InlineData("gpu", -30, -20, true, "Warning")]
        // A recent hit without a time cannot be placed after the registration.
        [InlineData("connection-reset", -30, -20, false, "Warning")]
        // Older than the three-hour window only.
        [InlineData("connection-reset", -200, -20, true, "Past")]
        public void VerdictFollowsAgeAndRegistration(string code, int hitMinutes, int registeredMinutes, bool stamped, string verdict)
        {
            DateTime now = DateTime.Now;
            LogRule rule = DiagnosticEngine.BuildLogRules().First(r => r.Code == code);
            string message = code == "gpu" ? "d3d11 present error: dxgi_error_device_removed" : "connection reset by peer";
            string hit = Line(now.AddMinutes(hitMinutes), "ERROR", message);
            string[] lines = (stamped ? hit : message + "\n").Split('\n')
                .Concat(Line(now.AddMinutes(registeredMinutes), "INFO", "[health] registration_result server=127.0.0.10:21116 transport=udp result=OK").Split('\n')).ToArray();

            MilelixLogWindow.RuleCount counted = DiagnosticEngine.CountRuleHits(rule, lines, now);

            Assert.Equal(1, counted.Total);
            Assert.Equal(verdict, MilelixLogWindow.Judge(code, counted, now).ToString());
        }
    }
}
