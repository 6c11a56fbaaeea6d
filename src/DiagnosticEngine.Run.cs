/*
 * The engine's run and its own helpers: Run fills the DiagnosticRun, calls every check once in a
 * fixed order and writes report.txt into the run folder; Add and AddTechnical record rows and
 * technical entries and hand rows to the progress callback; SafePath hides the user's profile and
 * name in text meant for support; RunCommand and RunPowerShell start the Windows tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        internal const string ReportFile = "report.txt";

        /// <summary>
        /// Runs every check once and returns the filled run; progress gets the percent, the status
        /// text and, for each new row, the row itself.
        /// </summary>
        public DiagnosticRun Run(Action<int, string, DiagnosticResult> progress)
        {
            Begin(progress);
            // Each check catches its own exceptions; this guard only keeps one that does not from
            // ending the run.
            Action[] checks =
            {
                TestOldCopies, TestBrokenInstall, TestCloneMac, TestPortableLeftover, TestEchoOption, TestIncomingLimits,
                TestMilelixService, TestStorage, TestGraphics, TestNetwork, TestWrongCard, TestServerReach, TestLogs,
                ApplyUdpLogEvidence, TestPeerVersions, TestProtectedPlayers, TestSystemEvents
            };
            foreach (Action check in checks)
            {
                try
                {
                    check();
                }
                catch (Exception ex)
                {
                    AddTechnical("خطای بررسی " + check.Method.Name, ex.GetBaseException().Message);
                }
            }
            Finish();
            return run;
        }

        /// <summary>
        /// Fills the run's own facts before any check: its folder, the log window, the client's
        /// processes and the newest installed version.
        /// </summary>
        private void Begin(Action<int, string, DiagnosticResult> progress)
        {
            this.progress = progress;
            addCounter = 0;
            run = new DiagnosticRun { StartedAt = DateTime.Now };
            run.ReportsRoot = overrideReportsRoot ?? DefaultReportsRoot
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PrilaVia Reports");
            run.RunFolder = Path.Combine(run.ReportsRoot, "run-" + run.StartedAt.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(run.RunFolder);
            run.LogWindowEnd = run.StartedAt;
            // The window reaches back the chosen number of days; in fresh mode it also reaches the
            // cleanup moment, so the files the baseline measured stay in it and only their new
            // bytes are read (BuildLogWorkItems).
            run.FreshLogScan = freshLogBaseline != null;
            run.FreshLogBaselineAt = freshLogBaseline == null ? (DateTime?)null : freshLogBaseline.CapturedAt;
            run.LogWindowStart = run.StartedAt.AddDays(-logLookbackDays);
            if (freshLogBaseline != null && freshLogBaseline.CapturedAt < run.LogWindowStart) run.LogWindowStart = freshLogBaseline.CapturedAt;
            Report(1, "در حال آماده‌سازی بررسی...");
            try
            {
                foreach (Process process in Process.GetProcessesByName("dorsandesk"))
                {
                    using (process)
                    {
                        run.MilelixProcessIds.Add(process.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                AddTechnical("خطای فهرست پردازه‌ها", ex.Message);
            }
            try
            {
                run.InstalledVersion = FindInstalledApplications(delegate(string name, string detail) { AddTechnical(name, SafePath(detail)); })
                    .Select(item => item.ParsedVersion).Max();
            }
            catch (Exception ex)
            {
                AddTechnical("خطای فهرست نصب‌ها", ex.Message);
            }
            AddTechnical("نسخهٔ ابزار", CurrentVersion);
            AddTechnical("بازهٔ لاگ", run.LogWindowStart.ToString("o") + " - " + run.LogWindowEnd.ToString("o") + "; FreshMode=" + run.FreshLogScan);
        }

        /// <summary>
        /// Writes report.txt into the run folder.
        /// </summary>
        private void Finish()
        {
            Report(98, "در حال نوشتن گزارش...");
            try
            {
                File.WriteAllText(Path.Combine(run.RunFolder, ReportFile), ReportText(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                AddTechnical("فایل report.txt نوشته نشد", ex.Message);
            }
            Report(100, "بررسی تمام شد.");
        }

        /// <summary>
        /// The rows by impact, then the technical entries, as report.txt holds them.
        /// </summary>
        private string ReportText()
        {
            var text = new StringBuilder();
            text.AppendLine("PrilaVia " + CurrentVersion + " — " + run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine();
            lock (resultsLock)
            {
                foreach (DiagnosticResult row in SortedResults(run.Results))
                {
                    text.AppendLine("[" + row.Level + "] " + row.Title);
                    text.AppendLine("  " + row.Finding);
                    if (!string.IsNullOrEmpty(row.Solution)) text.AppendLine("  " + row.Solution);
                    if (!string.IsNullOrEmpty(row.ActionLabel)) text.AppendLine("  (" + row.ActionLabel + ")");
                }
                text.AppendLine();
                text.AppendLine("== Technical ==");
                foreach (TechnicalEntry entry in run.Technical)
                {
                    text.AppendLine(entry.Name + ": " + entry.Value);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Rows ordered by impact, rows of equal impact in the order they were added.
        /// </summary>
        internal static List<DiagnosticResult> SortedResults(IEnumerable<DiagnosticResult> results)
        {
            return results.OrderBy(item => item.Impact).ThenBy(item => item.Number).ToList();
        }

        /// <summary>
        /// Records a row and hands it to the progress callback under the current section.
        /// </summary>
        private void Add(DiagnosticLevel level, string title, string finding, string solution, int impact,
            string guideImage = null, string guideText = null, bool showGuide = false,
            DiagnosticActionKind actionKind = DiagnosticActionKind.None, string actionLabel = null,
            string connectionState = null)
        {
            var result = new DiagnosticResult
            {
                Level = level,
                Title = title,
                Finding = finding,
                Solution = solution,
                Impact = impact,
                GuideImage = guideImage,
                GuideText = guideText,
                ShowGuide = showGuide,
                ActionKind = actionKind,
                ActionLabel = actionLabel,
                ConnectionState = connectionState
            };
            lock (resultsLock)
            {
                result.Number = ++addCounter;
                run.Results.Add(result);
            }
            Report(currentSection, title, result);
        }

        /// <summary>
        /// A technical entry for support; the values are strings and numbers.
        /// </summary>
        private void AddTechnical(string name, object value)
        {
            lock (resultsLock)
            {
                run.Technical.Add(new TechnicalEntry { Name = name, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });
            }
        }

        /// <summary>A new section: its percent and status text, without a row.</summary>
        private void Report(int percent, string message)
        {
            Report(percent, message, null);
        }

        /// <summary>
        /// Makes the percent the current section and hands the text, and the row when there is one,
        /// to the progress callback.
        /// </summary>
        private void Report(int percent, string message, DiagnosticResult result)
        {
            currentSection = percent;
            if (progress != null)
            {
                progress(percent, message, result);
            }
        }

        /// <summary>
        /// Hides the user's profile folder and user name in text meant for support.
        /// </summary>
        internal static string SafePath(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                text = Regex.Replace(text, Regex.Escape(profile.TrimEnd('\\', '/')), "%USERPROFILE%", RegexOptions.IgnoreCase);
            }
            string user = Environment.UserName;
            if (!string.IsNullOrEmpty(user))
            {
                text = Regex.Replace(text, @"(?<![\w.-])" + Regex.Escape(user) + @"(?![\w-])", "%USERNAME%", RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// Runs a command with a time limit; NativeServerReach.RunPartial does the work.
        /// </summary>
        internal static CommandResult RunCommand(string file, string arguments, int timeoutMs)
        {
            return NativeServerReach.RunPartial(file, arguments, timeoutMs);
        }

        /// <summary>
        /// Runs a script in the system's Windows PowerShell, passed as -EncodedCommand (UTF-16 in
        /// Base64, as PowerShell expects it).
        /// </summary>
        private static CommandResult RunPowerShell(string script, int timeoutMs)
        {
            string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            return RunCommand(powershell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), timeoutMs);
        }
    }
}
