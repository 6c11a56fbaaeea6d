/*
 * Settings of the client that limit others' connections to this computer.
 * NativeIncomingOps reads the client's option files (MilelixDesk2.toml, service copies first, then
 * the user's). MilelixIncomingLimits reads these options of the first readable file's [options]
 * table, each with its default (missing or default is no limit):
 *   whitelist ('' ; any other value is the IP allow-list), approve-mode ('' ; 'click', 'password'),
 *   verification-method ('' ; 'use-temporary-password', 'use-permanent-password'),
 *   access-mode ('' ; 'view'), enable-keyboard, enable-clipboard, enable-file-transfer,
 *   enable-audio ('Y' ; 'N'), allow-only-conn-window-open, stop-service ('N' ; 'Y'),
 * and lang (a value starting "en" names the settings window in English in the steps).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    internal sealed class IncomingLimit
    {
        /// <summary>
        /// The option that sets the limit; RowSolution names its control through it.
        /// </summary>
        public string Option;
        public DiagnosticLevel Level;
        public string Title;
        public string Finding;
    }

    internal sealed class NativeIncomingOps
    {
        private readonly Action<string> log;

        internal NativeIncomingOps(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// The text of the first readable option file; from names it, null when none was read.
        /// </summary>
        internal string Text(out string from)
        {
            foreach (KeyValuePair<string, string> file in Read(log, MilelixAppConfig.OptionFile))
            {
                from = file.Key;
                return file.Value;
            }
            from = null;
            return null;
        }

        /// <summary>
        /// Each readable file of that name in the client's config folders, service copies first, as
        /// (label and path, text); a file that is there but cannot be read is logged and skipped.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Read(Action<string> log, string fileName)
        {
            var files = new List<KeyValuePair<string, string>>();
            byte[] machineKey = null;
            try
            {
                machineKey = MilelixAppConfig.MachineKey();
            }
            catch (Exception ex)
            {
                log("Config: machine key unreadable: " + ex.GetBaseException().Message);
            }
            foreach (AppConfigLocation location in MilelixAppConfig.SystemLocations().OrderBy(l => l.Service ? 0 : 1))
            {
                string path = Path.Combine(Path.GetDirectoryName(location.Path), fileName);
                if (!File.Exists(path)) continue;
                try
                {
                    bool secured;
                    files.Add(new KeyValuePair<string, string>(location.Label + " " + path, MilelixAppConfig.Decode(File.ReadAllBytes(path), machineKey, out secured)));
                }
                catch (Exception ex)
                {
                    log("Config: " + location.Label + " " + path + " unreadable: " + ex.GetBaseException().Message);
                }
            }
            return files;
        }
    }

    internal static class MilelixIncomingLimits
    {
        internal sealed class Detection
        {
            public string From;
            public string Error;
            public readonly List<IncomingLimit> Limits = new List<IncomingLimit>();
            /// <summary>
            /// The settings window's names in the client's language: "path" and "unlock", and the
            /// control of each option, keyed by the option's name.
            /// </summary>
            public Dictionary<string, string> Ui = new Dictionary<string, string>();
        }

        private sealed class Rule
        {
            public string Option;
            public string Default;
            /// <summary>
            /// The value this rule judges; null for any value but the default.
            /// </summary>
            public string Value;
            public DiagnosticLevel Level;
            public string Title;
            /// <summary>
            /// {0} stands for the value.
            /// </summary>
            public string Finding;
            /// <summary>
            /// The control that sets the option, "Persian|English".
            /// </summary>
            public string Control;
        }

        /// <summary>One rule of the table below.</summary>
        private static Rule R(string option, string defaultValue, string value, DiagnosticLevel level, string title, string finding, string control)
        {
            return new Rule { Option = option, Default = defaultValue, Value = value, Level = level, Title = title, Finding = finding, Control = control };
        }

        private static readonly Rule[] Rules =
        {
            R("whitelist", "", null, DiagnosticLevel.Warning, "فهرست IP مجاز",
                "فقط دستگاه‌هایی با نشانی IP «{0}» می‌توانند به این رایانه وصل شوند و اتصال از هر نشانی دیگری رد می‌شود.", "فهرست IP مجاز|IP allow-list"),
            R("approve-mode", "", "click", DiagnosticLevel.Warning, "روش پذیرفتن اتصال",
                "اتصال فقط با زدن «پذیرفتن» روی همین رایانه برقرار می‌شود و رمز پذیرفته نمی‌شود؛ وقتی کسی پای این رایانه نیست، کسی نمی‌تواند وصل شود.", "روش پذیرفتن اتصال|Accepting sessions"),
            R("approve-mode", "", "password", DiagnosticLevel.Info, "روش پذیرفتن اتصال",
                "اتصال فقط با رمز برقرار می‌شود و درخواست بدون رمز برای پذیرفتن روی این رایانه نشان داده نمی‌شود.", "روش پذیرفتن اتصال|Accepting sessions"),
            R("verification-method", "", "use-temporary-password", DiagnosticLevel.Info, "رمزها",
                "فقط رمز یک‌بار مصرف پذیرفته می‌شود و رمز دائمی کار نمی‌کند.", "رمزهای پذیرفته|Accepted passwords"),
            R("verification-method", "", "use-permanent-password", DiagnosticLevel.Info, "رمزها",
                "فقط رمز دائمی پذیرفته می‌شود و رمز یک‌بار مصرفی که پنجرهٔ درسان‌دسک نشان می‌دهد کار نمی‌کند.", "رمزهای پذیرفته|Accepted passwords"),
            R("access-mode", "", "view", DiagnosticLevel.Warning, "دسترسی‌ها",
                "دیگران فقط صفحهٔ این رایانه را می‌بینند و ماوس و صفحه‌کلیدشان کار نمی‌کند.", "سطح دسترسی|Permission level"),
            R("enable-keyboard", "Y", "N", DiagnosticLevel.Warning, "ماوس و صفحه‌کلید",
                "ماوس و صفحه‌کلید طرف مقابل روی این رایانه کار نمی‌کند.", "ماوس و صفحه‌کلید|Keyboard and mouse"),
            R("enable-clipboard", "Y", "N", DiagnosticLevel.Info, "کلیپ‌بورد",
                "کپی و چسباندن میان دو رایانه بسته است.", "کلیپ‌بورد|Clipboard"),
            R("enable-file-transfer", "Y", "N", DiagnosticLevel.Info, "انتقال فایل",
                "انتقال فایل به این رایانه و از آن بسته است.", "انتقال فایل|File transfer"),
            R("enable-audio", "Y", "N", DiagnosticLevel.Info, "صدا",
                "صدای این رایانه برای طرف مقابل فرستاده نمی‌شود.", "صدا|Audio"),
            R("allow-only-conn-window-open", "N", "Y", DiagnosticLevel.Warning, "پنجرهٔ باز",
                "اتصال فقط وقتی پذیرفته می‌شود که پنجرهٔ درسان‌دسک روی این رایانه باز باشد.", "فقط با پنجرهٔ باز|Only while the window is open"),
            R("stop-service", "N", "Y", DiagnosticLevel.Warning, "سرویس",
                "سرویس درسان‌دسک از تنظیمات آن متوقف شده است و تا دوباره اجرا نشود، کسی نمی‌تواند به این رایانه وصل شود.", "شروع سرویس|Start service")
        };

        /// <summary>
        /// The limits set in the first readable option file; From stays null (with Error) when none
        /// was read.
        /// </summary>
        internal static Detection Detect(NativeIncomingOps ops)
        {
            var d = new Detection();
            string text = ops.Text(out d.From);
            if (d.From == null)
            {
                d.Error = "no readable " + MilelixAppConfig.OptionFile + " of the client";
                return d;
            }
            bool english = (MilelixAppConfig.GetOption(text, "lang") ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase);
            d.Ui["path"] = english ? "«Settings → Security»" : "«تنظیمات ← امنیت»";
            d.Ui["unlock"] = english ? "«Unlock»" : "«باز کردن قفل»";
            foreach (Rule rule in Rules)
            {
                d.Ui[rule.Option] = "«" + rule.Control.Split('|')[english ? 1 : 0] + "»";
                string value = (MilelixAppConfig.GetOption(text, rule.Option) ?? rule.Default).Trim();
                if (value.Equals(rule.Default, StringComparison.OrdinalIgnoreCase)) continue;
                if (rule.Value != null && !value.Equals(rule.Value, StringComparison.OrdinalIgnoreCase)) continue;
                d.Limits.Add(new IncomingLimit { Option = rule.Option, Level = rule.Level, Title = rule.Title, Finding = string.Format(rule.Finding, value) });
            }
            return d;
        }

        /// <summary>
        /// The steps that lift one limit, naming the controls as the client's window does.
        /// </summary>
        internal static string RowSolution(IncomingLimit limit, Dictionary<string, string> ui)
        {
            if (limit.Option == "stop-service")
                return "در پنجرهٔ درسان‌دسک " + ui[limit.Option] + " را بزنید؛ اگر سرویس را عمداً متوقف کرده‌اید، همین‌طور بماند.";
            return "در درسان‌دسک " + ui["path"] + " را باز کنید، اول " + ui["unlock"] + " را بزنید و " + ui[limit.Option]
                + " را به حالت پیش‌فرض برگردانید. اگر این محدودیت را عمداً گذاشته‌اید، همین‌طور بماند.";
        }

        /// <summary>
        /// The closing row's text: how many limits are set and how to lift them all at once.
        /// </summary>
        internal static string AllTogether(Dictionary<string, string> ui, int count)
        {
            return count + " تنظیم درسان‌دسک اتصال دیگران به این رایانه را محدود کرده است (ردیف‌های «" + DiagnosticEngine.IncomingRowPrefix.TrimEnd(' ', ':')
                + "»). اگر دیگران نمی‌توانند وصل شوند، همه را یک‌جا در " + ui["path"] + " (اول " + ui["unlock"] + ") به حالت پیش‌فرض برگردانید؛ هر کدام را که عمداً گذاشته‌اید، نگه دارید.";
        }
    }
}
