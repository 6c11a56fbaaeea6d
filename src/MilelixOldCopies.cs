/*
 * The client's copies on this computer and its echo-cancellation option.
 * NativeOldCopyOps gathers the copies: the installation folders, the portable folder
 * (LocalApplicationData\dorsandesk) and the folders of running dorsandesk processes, each with the
 * file version of its dorsandesk.exe. MilelixOldCopies judges them: an older copy running beside a
 * newer running one, or an older copy that only lies on disk.
 * NativeEchoOps reads one option of the client's option file MilelixDesk2.toml ([options], the
 * name given, "EchoOption" for the echo check; 'Y' on, 'N' off, missing is the client's default);
 * MilelixEchoOption turns its value into the echo row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    internal sealed class CopyCandidate
    {
        public string Folder;
        /// <summary>
        /// The file version of the folder's dorsandesk.exe; null when it has none.
        /// </summary>
        public string Version;
        public bool Running;
    }

    internal sealed class CopyPlan
    {
        /// <summary>
        /// Copies older than the newest one that are not running.
        /// </summary>
        public readonly List<CopyCandidate> Idle = new List<CopyCandidate>();
        public readonly List<CopyCandidate> Running = new List<CopyCandidate>();
    }

    internal sealed class NativeOldCopyOps
    {
        private readonly Action<string> log;

        internal NativeOldCopyOps(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// One candidate per folder (case ignored) that holds dorsandesk.exe or runs a dorsandesk
        /// process; a process's folder is read from its main module.
        /// </summary>
        internal List<CopyCandidate> Gather()
        {
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process process in Process.GetProcessesByName("dorsandesk"))
            {
                // A process that exits or denies access meanwhile is left out; the others still count.
                try
                {
                    running.Add(Path.GetDirectoryName(process.MainModule.FileName));
                }
                catch (Exception ex)
                {
                    log("Copy: process " + process.Id + " unreadable: " + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }
            var folders = DiagnosticEngine.InstalledProgramFolders();
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorsandesk"));
            var copies = new List<CopyCandidate>();
            foreach (string folder in folders.Concat(running).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string program = Path.Combine(folder, "dorsandesk.exe");
                if (!File.Exists(program) && !running.Contains(folder)) continue;
                var copy = new CopyCandidate { Folder = folder, Running = running.Contains(folder) };
                try
                {
                    string version = File.Exists(program) ? FileVersionInfo.GetVersionInfo(program).FileVersion : null;
                    copy.Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
                }
                catch (Exception ex)
                {
                    log("Copy: version of " + program + " unreadable: " + ex.Message);
                }
                log("Copy: " + folder + "; Version=" + (copy.Version ?? "-") + "; Running=" + copy.Running);
                copies.Add(copy);
            }
            return copies;
        }
    }

    internal static class MilelixOldCopies
    {
        /// <summary>
        /// Splits the copies into the running ones and the idle ones older than the newest copy;
        /// a copy whose version cannot be read is never called older.
        /// </summary>
        internal static CopyPlan Plan(List<CopyCandidate> gathered)
        {
            var plan = new CopyPlan();
            Version newest = gathered.Select(Parse).Max();
            foreach (CopyCandidate copy in gathered)
            {
                Version version = Parse(copy);
                if (copy.Running) plan.Running.Add(copy);
                else if (version != null && version < newest) plan.Idle.Add(copy);
            }
            return plan;
        }

        /// <summary>
        /// The finding when the oldest running copy is older than the newest running one, else null.
        /// </summary>
        internal static string Detect(CopyPlan plan)
        {
            List<CopyCandidate> known = plan.Running.Where(c => Parse(c) != null).OrderBy(Parse).ToList();
            if (known.Count < 2 || Parse(known[0]) >= Parse(known[known.Count - 1])) return null;
            CopyCandidate old = known[0];
            CopyCandidate now = known[known.Count - 1];
            return "درسان‌دسک " + old.Version + " از " + DiagnosticEngine.SafePath(old.Folder) + " کنار درسان‌دسک " + now.Version
                + " از " + DiagnosticEngine.SafePath(now.Folder) + " اجرا می‌شود. دو نسخه با یک شناسه و یک تنظیمات به سرور وصل می‌شوند و "
                + "یکدیگر را کنار می‌زنند؛ اتصال‌ها قطع و وصل می‌شود و تنظیماتی که در یکی می‌دهید در دیگری دیده نمی‌شود.";
        }

        /// <summary>The copy's version as the engine reads versions; null when it has none.</summary>
        private static Version Parse(CopyCandidate copy)
        {
            Version version;
            return DiagnosticEngine.TryParseMilelixVersion(copy.Version, out version) ? version : null;
        }
    }

    internal sealed class NativeEchoOps
    {
        private readonly Action<string> log;
        private readonly string option;

        internal NativeEchoOps(Action<string> log, string option)
        {
            this.log = log;
            this.option = option;
        }

        /// <summary>
        /// The option's value in the first readable option file that sets it, or null when none
        /// does.
        /// </summary>
        internal string Value()
        {
            foreach (KeyValuePair<string, string> file in NativeIncomingOps.Read(log, MilelixAppConfig.OptionFile))
            {
                string value = MilelixAppConfig.GetOption(file.Value, option);
                if (value == null) continue;
                log("Echo: " + option + " = '" + value + "' in " + file.Key);
                return value;
            }
            log("Echo: " + option + " not set");
            return null;
        }
    }

    internal static class MilelixEchoOption
    {
        /// <summary>
        /// On is Ok, off is Info; an unset or unknown value says nothing (null).
        /// </summary>
        internal static string Detect(NativeEchoOps ops, out DiagnosticLevel level)
        {
            string value = (ops.Value() ?? "").Trim();
            level = DiagnosticLevel.Info;
            if (value.Equals("N", StringComparison.OrdinalIgnoreCase))
                return "کاهش پژواک صدا در تماس‌های درسان‌دسک خاموش است؛ اگر بلندگوی این رایانه روشن است، طرف مقابل ممکن است صدای خودش را با تأخیر (پژواک) بشنود.";
            if (!value.Equals("Y", StringComparison.OrdinalIgnoreCase)) return null;
            level = DiagnosticLevel.Ok;
            return "کاهش پژواک صدا در تماس‌های درسان‌دسک روشن است.";
        }
    }
}
