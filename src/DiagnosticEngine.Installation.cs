/*
 * Inspects a Windows machine for the remote-desktop product and turns each finding into a leveled
 * result with advice. Installed copies are read from the four Uninstall registry hive/view
 * combinations, and version text is parsed after Persian and Arabic-Indic digits are normalized to
 * ASCII. The service, storage, graphics and network checks are instance methods that report
 * progress through Report. They record findings through Add and raw details through AddTechnical,
 * and store service state in ServiceRunningNow and ServiceInstalledNow. Each check catches its own
 * exceptions, so a failing WMI, registry or drive query does not stop the checks that follow it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Management;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        internal static bool TryParseMilelixVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = NormalizeVersionDigits(text);
            // The lookbehind stops a match from starting inside a longer digit run. "123456.7"
            // therefore gives no match, because no run of up to five digits can reach the dot
            // without being preceded by another digit.
            Match match = Regex.Match(normalized, @"(?<!\d)(\d{1,5})\.(\d{1,5})(?:\.(\d{1,5}))?(?:\.(\d{1,5}))?");
            if (!match.Success) return false;

            int major;
            int minor;
            int build = 0;
            int revision = 0;
            // NumberStyles.None accepts only plain ASCII digits. Other Unicode decimal digits,
            // which the regex's \d can match, make the method return false instead of being
            // misread.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)
                || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor))
                return false;
            if (match.Groups[3].Success)
                if (!int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out build)) return false;
            if (match.Groups[4].Success)
                if (!int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out revision)) return false;

            // Each part has at most five digits, so the values fit in an int. Any failure of the
            // Version constructor is still turned into false rather than thrown.
            try
            {
                version = new Version(major, minor, build, revision);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps Extended Arabic-Indic (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits to
        /// ASCII '0'–'9' and leaves every other character unchanged. The text must not be null,
        /// which TryParseMilelixVersion checks before calling.
        /// </summary>
        internal static string NormalizeVersionDigits(string text)
        {
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // The offset from the block's zero digit is added to '0'. For example, U+06F3
                // becomes '0' + 3, which is '3'.
                if (chars[i] >= '۰' && chars[i] <= '۹') chars[i] = (char)('0' + (chars[i] - '۰'));
                else if (chars[i] >= '٠' && chars[i] <= '٩') chars[i] = (char)('0' + (chars[i] - '٠'));
            }
            return new string(chars);
        }

        private static string DisplayVersion(Version version)
        {
            if (version == null) return "نامشخص";
            return version.Revision > 0 ? version.ToString(4) : version.ToString(3);
        }

        /// <summary>
        /// Returns the same list as FindInstalledApplications, but throws if any registry read
        /// failed, so callers never act on a partial list. Failures are recognized by the name
        /// prefix that both error log calls in ReadUninstallEntries use. The IOException message is
        /// a fixed sentence followed by one failure detail per line.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            var errors = new List<string>();
            var found = FindInstalledApplications(delegate(string name, string detail) { if (name.StartsWith("خطای", StringComparison.Ordinal)) errors.Add(detail); });
            if (errors.Count > 0) throw new IOException("بررسی همه نصب\u200Cهای قبلی کامل نشد؛ حذف و نصب متوقف شد." + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray()));
            return found;
        }

        /// <summary>
        /// The four reads run in a fixed order: current user then local machine, each in the 64-bit
        /// view first. When the grouping finds duplicates, this order decides which entry is kept.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplications(Action<string, string> technicalLogger)
        {
            var found = new List<MilelixInstallationInfo>();
            ReadUninstallEntries(RegistryHive.CurrentUser, RegistryView.Registry64, found, technicalLogger);
            ReadUninstallEntries(RegistryHive.CurrentUser, RegistryView.Registry32, found, technicalLogger);
            ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry64, found, technicalLogger);
            ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry32, found, technicalLogger);

            // Keeps the first entry for each key, compared without regard to case. Both views of
            // the current user's Software key are one key, so there the view is left out of the
            // comparison; under the local machine, entries collapse only within the same view.
            return found
                .GroupBy(item => item.RegistryHive == RegistryHive.CurrentUser ? item.RegistryHive + "/" + item.RegistryKeyName : item.RegistrySource, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Appends one MilelixInstallationInfo for each Uninstall subkey whose DisplayName matches
        /// the product patterns. Failures are reported through technicalLogger, which may be null,
        /// and are never thrown.
        /// </summary>
        private static void ReadUninstallEntries(
            RegistryHive hive,
            RegistryView view,
            List<MilelixInstallationInfo> result,
            Action<string, string> technicalLogger)
        {
            // This outer catch covers opening the base key, opening the Uninstall key and listing
            // its subkeys. A failure there skips the whole hive/view combination and logs it once.
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A missing Uninstall key is normal for a hive or view and is not logged as an
                    // error.
                    if (uninstall == null) return;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        // Each subkey has its own try, so one unreadable entry, or a
                        // WindowsInstaller value that Convert.ToInt32 cannot convert, is logged
                        // and the remaining entries are still read.
                        try
                        {
                            using (var key = uninstall.OpenSubKey(name))
                            {
                                if (key == null) continue;
                                var displayName = Convert.ToString(key.GetValue("DisplayName"), CultureInfo.InvariantCulture);
                                // A null DisplayName is treated as empty and never matches, so
                                // entries without a name are skipped. The match ignores case and
                                // allows spaces, underscores, hyphens or a zero-width non-joiner
                                // between the two words.
                                if (!Regex.IsMatch(displayName ?? string.Empty, @"(?i)milelix[\s_-]*desk|dorsandesk|درسان[\u200C\s_-]*دسک"))
                                    continue;
                                var displayVersion = Convert.ToString(key.GetValue("DisplayVersion"), CultureInfo.InvariantCulture);
                                var uninstallString = Convert.ToString(key.GetValue("UninstallString"), CultureInfo.InvariantCulture);
                                // Entries for which UnifiedInstalled.WebAppEntry returns true are
                                // skipped before the rest of the key is read.
                                if (UnifiedInstalled.WebAppEntry(displayName, uninstallString)) continue;
                                var quietUninstallString = Convert.ToString(key.GetValue("QuietUninstallString"), CultureInfo.InvariantCulture);
                                var installLocation = Convert.ToString(key.GetValue("InstallLocation"), CultureInfo.InvariantCulture);
                                // A missing WindowsInstaller value defaults to 0, so only an
                                // explicit 1 marks the entry as a Windows Installer product.
                                var windowsInstaller = Convert.ToInt32(key.GetValue("WindowsInstaller", 0), CultureInfo.InvariantCulture) == 1;
                                // A subkey named as a braced GUID, meaning 36 hex or dash
                                // characters inside braces, is used directly as the product code.
                                // Otherwise the first braced GUID in UninstallString is used, as
                                // in "MsiExec.exe /X{…}", and an empty string is used if there is
                                // none.
                                var productCode = Regex.IsMatch(name, @"^\{[0-9A-Fa-f-]{36}\}$")
                                    ? name
                                    : ExtractProductCode(uninstallString);
                                Version parsedVersion;
                                // The result is ignored, so an entry with an unparseable version
                                // is still added, with ParsedVersion set to null.
                                TryParseMilelixVersion(displayVersion, out parsedVersion);
                                // The hive, view and key name are kept apart from the combined
                                // RegistrySource string, so the same key can be opened again
                                // later.
                                var info = new MilelixInstallationInfo
                                {
                                    DisplayName = displayName,
                                    DisplayVersion = displayVersion,
                                    ParsedVersion = parsedVersion,
                                    UninstallString = uninstallString,
                                    QuietUninstallString = quietUninstallString,
                                    ProductCode = productCode,
                                    InstallLocation = installLocation,
                                    WindowsInstaller = windowsInstaller,
                                    RegistrySource = hive + "/" + view + "/" + name,
                                    RegistryHive = hive,
                                    RegistryView = view,
                                    RegistryKeyName = name
                                };
                                result.Add(info);
                                if (technicalLogger != null)
                                    technicalLogger("نسخه نصب\u200Cشده", displayName + "; Version=" + displayVersion
                                        + "; ParsedVersion=" + (parsedVersion == null ? string.Empty : parsedVersion.ToString())
                                        + "; WindowsInstaller=" + windowsInstaller
                                        + "; ProductCode=" + productCode
                                        + "; HasUninstall=" + !string.IsNullOrWhiteSpace(uninstallString)
                                        + "; HasQuietUninstall=" + !string.IsNullOrWhiteSpace(quietUninstallString)
                                        + "; Source=" + info.RegistrySource);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (technicalLogger != null)
                                technicalLogger("خطای خواندن ورودی نصب", hive + "/" + view + "/" + name + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (technicalLogger != null)
                    technicalLogger("خطای خواندن رجیستری نصب", hive + "/" + view + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first braced GUID found in the command line, or an empty string when there
        /// is none or the command line is null.
        /// </summary>
        private static string ExtractProductCode(string commandLine)
        {
            var match = Regex.Match(commandLine ?? string.Empty, @"\{[0-9A-Fa-f-]{36}\}");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// When ServiceRunningOverride has a value, TestMilelixService uses these two values in
        /// place of a WMI query. ServiceInstalledOverride is copied as is, even when it is null.
        /// </summary>
        internal bool? ServiceRunningOverride { get; set; }
        internal bool? ServiceInstalledOverride { get; set; }

        /// <summary>
        /// Queries every Win32_Service and selects services by name or display name with the
        /// product pattern. It then records whether any were found and whether all of them are
        /// running, and adds one finding.
        /// </summary>
        private void TestMilelixService()
        {
            // The override path returns before any finding or technical detail is added.
            if (ServiceRunningOverride.HasValue)
            {
                ServiceRunningNow = ServiceRunningOverride;
                ServiceInstalledNow = ServiceInstalledOverride;
                return;
            }
            try
            {
                var installed = new List<string>();
                var stopped = new List<string>();
                using (var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode FROM Win32_Service"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject obj in collection)
                    using (obj)
                    {
                        var name = Convert.ToString(obj["Name"], CultureInfo.InvariantCulture);
                        var display = Convert.ToString(obj["DisplayName"], CultureInfo.InvariantCulture);
                        // Name and display name are joined so that a match in either one selects
                        // the service.
                        if (Regex.IsMatch((name ?? string.Empty) + " " + (display ?? string.Empty), @"(?i)milelix[\s_-]*desk|dorsandesk"))
                        {
                            var state = Convert.ToString(obj["State"], CultureInfo.InvariantCulture);
                            var startMode = Convert.ToString(obj["StartMode"], CultureInfo.InvariantCulture);
                            installed.Add(display);
                            // Any state other than "Running", such as "Stopped" or "Start
                            // Pending", counts the service as stopped. One stopped service is
                            // enough for the Error finding even when others are running.
                            if (!string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase))
                                stopped.Add(display);
                            AddTechnical("سرویس درسان\u200Cدسک", "Name=" + name + "; DisplayName=" + display + "; State=" + state + "; StartMode=" + startMode);
                        }
                    }
                }
                // When no service matched, ServiceInstalledNow becomes false and ServiceRunningNow
                // is left as it was.
                ServiceInstalledNow = installed.Count > 0;
                if (installed.Count == 0)
                {
                    Add(DiagnosticLevel.Info, "سرویس ثبت\u200Cشده در ویندوز", "سرویس ویندوزی با نام درسان\u200Cدسک پیدا نشد.", "این نتیجه با گزینه «اجرای سرویس» داخل برنامه متفاوت است و به\u200Cتنهایی خطا محسوب نمی\u200Cشود؛ وضعیت سرویس داخلی از روی لاگ نیز بررسی می\u200Cشود. در صورت نیاز به راه\u200Cاندازی سرویس ویندوز، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 16);
                }
                else if (stopped.Count > 0)
                {
                    ServiceRunningNow = false;
                    Add(
                        DiagnosticLevel.Error,
                        "سرویس درسان\u200Cدسک اجرا نیست",
                        "سرویس مرتبط با درسان\u200Cدسک در ویندوز پیدا شد، اما در حال اجرا نیست.",
                        "پنجره اصلی درسان\u200Cدسک را باز کنید و روی گزینه «اجرای سرویس» بزنید. چند ثانیه صبر کنید. اگر سرویس فعال نشد، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.",
                        16,
                        "",
                        "مشاهده تصویر محل گزینه «اجرای سرویس»",
                        true,
                        actionKind: DiagnosticActionKind.RepairService,
                        actionLabel: "راه\u200Cاندازی و ترمیم سرویس");
                }
                else
                {
                    ServiceRunningNow = true;
                    Add(DiagnosticLevel.Ok, "سرویس درسان\u200Cدسک", "سرویس شناسایی\u200Cشده درسان\u200Cدسک در حال اجرا است.", "در این بخش اقدامی لازم نیست.", 16);
                }
            }
            catch (Exception ex)
            {
                AddTechnical("خطای بررسی سرویس", ex.Message);
            }
        }

        /// <summary>
        /// Checks free space on the drive that holds run.ReportsRoot. If the root cannot be
        /// resolved to a drive, the exception is recorded only as a technical detail and no finding
        /// is added.
        /// </summary>
        private void TestStorage()
        {
            Report(21, "در حال بررسی دسترسی و فضای ذخیره\u200Cسازی...");
            try
            {
                var root = Path.GetPathRoot(run.ReportsRoot);
                var drive = new DriveInfo(root);
                // Integer division rounds down to whole megabytes. For example, 734,003,200 bytes
                // gives 700 MB, which falls in the Warning band.
                var freeMb = drive.AvailableFreeSpace / (1024L * 1024L);
                AddTechnical("فضای خالی درایو", freeMb + " MB");
                // The bands are: under 200 MB is an Error, 200 to 1023 MB is a Warning, and 1024
                // MB or more is OK.
                if (freeMb < 200)
                    Add(DiagnosticLevel.Error, "فضای ذخیره\u200Cسازی", "فقط حدود " + freeMb + " مگابایت فضای خالی باقی مانده است.", "حداقل یک گیگابایت فضا آزاد کنید و سپس درسان\u200Cدسک را دوباره اجرا کنید.", 24);
                else if (freeMb < 1024)
                    Add(DiagnosticLevel.Warning, "فضای ذخیره\u200Cسازی", "حدود " + freeMb + " مگابایت فضای خالی باقی مانده است.", "برای جلوگیری از اختلال در ثبت لاگ و به\u200Cروزرسانی برنامه، فضای خالی بیشتری ایجاد کنید.", 24);
                else
                    Add(DiagnosticLevel.Ok, "فضای ذخیره\u200Cسازی", "فضای خالی درایو برای ثبت گزارش کافی است: حدود " + freeMb + " مگابایت.", "در این بخش اقدامی لازم نیست.", 24);
            }
            catch (Exception ex)
            {
                AddTechnical("خطای بررسی فضای ذخیره\u200Cسازی", ex.Message);
            }
        }

        /// <summary>
        /// Reads every Win32_VideoController, sorts the adapters into healthy and problematic ones,
        /// notes any that run on the Microsoft basic display driver, and adds exactly one graphics
        /// finding. On a platform whose path separator is not '\' it returns after the progress
        /// report and adds nothing.
        /// </summary>
        private void TestGraphics()
        {
            Report(27, "در حال بررسی کارت گرافیک و وضعیت درایور...");
            if (Path.DirectorySeparatorChar != '\\') return;
            try
            {
                var names = new List<string>();
                var healthy = new List<string>();
                var problematic = new List<string>();
                var basicFallback = new List<string>();
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, Status, ConfigManagerErrorCode, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject item in collection)
                    {
                        try
                        {
                            var name = Convert.ToString(item["Name"], CultureInfo.InvariantCulture);
                            var status = Convert.ToString(item["Status"], CultureInfo.InvariantCulture);
                            var driverVersion = Convert.ToString(item["DriverVersion"], CultureInfo.InvariantCulture);
                            var driverDate = Convert.ToString(item["DriverDate"], CultureInfo.InvariantCulture);
                            var pnp = Convert.ToString(item["PNPDeviceID"], CultureInfo.InvariantCulture);
                            // A missing or non-numeric ConfigManagerErrorCode leaves errorCode at
                            // 0, because uint.TryParse outputs 0 when it fails.
                            uint errorCode = 0;
                            var rawErrorCode = item["ConfigManagerErrorCode"];
                            if (rawErrorCode != null)
                                uint.TryParse(Convert.ToString(rawErrorCode, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out errorCode);
                            var display = string.IsNullOrWhiteSpace(name) ? "کارت گرافیک بدون نام" : name;
                            names.Add(display);
                            AddTechnical("کارت گرافیک", "Name=" + display + "; Status=" + status + "; ConfigManagerErrorCode=" + errorCode + "; DriverVersion=" + driverVersion + "; DriverDate=" + driverDate + "; PNPDeviceID=" + SafePath(pnp));
                            // An adapter is problematic when its code is non-zero or its Status is
                            // present and not "OK". A null or blank Status alone does not mark it
                            // bad.
                            var bad = errorCode != 0 || (!string.IsNullOrWhiteSpace(status) && !status.Equals("OK", StringComparison.OrdinalIgnoreCase));
                            if (bad)
                                problematic.Add(display + " (کد " + errorCode + GraphicsErrorDescription(errorCode) + ")");
                            else
                                healthy.Add(display);
                            // Basic-driver detection is separate from the health check. A healthy
                            // adapter can still appear in basicFallback.
                            if (Regex.IsMatch((name ?? string.Empty) + " " + (pnp ?? string.Empty), @"(?i)microsoft basic (display|render)|root\\basicdisplay"))
                                basicFallback.Add(display);
                        }
                        finally { item.Dispose(); }
                    }
                }
                // Findings are chosen in priority order: no adapters gives a Warning, and any
                // problematic adapter comes next. The latter is an Error only when no adapter is
                // healthy, so one adapter with code 43 beside a healthy one gives a Warning. A
                // basic driver then gives a Warning, and otherwise the finding is OK.
                if (names.Count == 0)
                    Add(DiagnosticLevel.Warning, "شناسایی کارت گرافیک", "ویندوز هیچ کنترل\u200Cکننده تصویری را از مسیر استاندارد مدیریت سخت\u200Cافزار گزارش نکرد.", "در «مدیریت دستگاه\u200Cها» بخش Display adapters را باز کنید. اگر کارت ناشناخته یا علامت اخطار دارد، درایور رسمی سازنده لپ\u200Cتاپ یا کارت گرافیک را نصب و ویندوز را راه\u200Cاندازی مجدد کنید.", 28, actionKind: DiagnosticActionKind.GraphicsDeviceManager, actionLabel: "باز کردن مدیریت دستگاه\u200Cها");
                else if (problematic.Count > 0)
                    Add(healthy.Count == 0 ? DiagnosticLevel.Error : DiagnosticLevel.Warning, "مشکل کارت گرافیک یا درایور", "ویندوز برای این کنترل\u200Cکننده تصویری وضعیت خطا گزارش کرده است: " + string.Join("، ", problematic.ToArray()) + ".", "در «مدیریت دستگاه\u200Cها» بخش Display adapters را باز کنید؛ دستگاه را فعال کنید و درایور رسمی سازنده را نصب یا به\u200Cروزرسانی کنید. سپس ویندوز را Restart کرده و بررسی تازه را اجرا کنید.", 28, actionKind: DiagnosticActionKind.GraphicsDeviceManager, actionLabel: "باز کردن مدیریت دستگاه\u200Cها");
                else if (basicFallback.Count > 0)
                    Add(DiagnosticLevel.Warning, "درایور پایه کارت گرافیک", "حداقل یک نمایشگر با درایور پایه مایکروسافت شناسایی شد: " + string.Join("، ", basicFallback.ToArray()) + ".", "درایور رسمی Intel، NVIDIA، AMD یا سازنده دستگاه را نصب کنید. درایور پایه ممکن است ضبط تصویر یا شتاب\u200Cدهی گرافیکی را محدود کند. پس از نصب، ویندوز را Restart کنید.", 28, actionKind: DiagnosticActionKind.GraphicsDeviceManager, actionLabel: "باز کردن مدیریت دستگاه\u200Cها");
                else
                    Add(DiagnosticLevel.Ok, "کارت گرافیک و درایور", "ویندوز برای کارت گرافیک شناسایی\u200Cشده خطای فعال گزارش نکرد: " + string.Join("، ", names.ToArray()) + ".", "این نتیجه فقط وضعیت فعلی ویندوز را نشان می\u200Cدهد و جدیدبودن درایور را تضمین نمی\u200Cکند؛ اگر لاگ خطای تصویر دارد، درایور رسمی را به\u200Cروزرسانی کنید.", 28);
            }
            catch (Exception ex)
            {
                // A failed query, or a failure while disposing the searcher, still produces an
                // Info finding with the Device Manager action, so this check always shows a
                // result.
                AddTechnical("خطای بررسی کارت گرافیک", ex.Message);
                Add(DiagnosticLevel.Info, "بررسی کارت گرافیک", "اطلاعات کارت گرافیک از مسیر استاندارد ویندوز قابل\u200Cخواندن نبود.", "در صورت مشکل تصویر، «مدیریت دستگاه\u200Cها» را باز کنید و وجود علامت اخطار و نسخه درایور را بررسی کنید.", 28, actionKind: DiagnosticActionKind.GraphicsDeviceManager, actionLabel: "باز کردن مدیریت دستگاه\u200Cها");
            }
        }

        /// <summary>
        /// Returns a suffix for the Device Manager error code, beginning with a colon separator,
        /// which is appended right after the number. Code 0 gives an empty string, and any code
        /// without its own case gives a generic text.
        /// </summary>
        private static string GraphicsErrorDescription(uint code)
        {
            switch (code)
            {
                case 0: return string.Empty;
                case 22: return ": دستگاه غیرفعال است";
                case 28: return ": درایور نصب نشده است";
                case 31: return ": درایور درست کار نمی\u200Cکند";
                case 43: return ": ویندوز دستگاه را متوقف کرده است";
                default: return ": خطای مدیریت دستگاه";
            }
        }

        /// <summary>
        /// Classifies the network from active adapters and their gateways, then always runs the
        /// connection, endpoint, proxy, firewall and DNS checks. Those checks run even when the
        /// adapter part throws.
        /// </summary>
        private void TestNetwork()
        {
            Report(29, "در حال بررسی شبکه و مسیر ارتباط...");
            try
            {
                // Loopback and tunnel adapters are excluded, so a VPN tunnel alone does not count
                // as an active connection.
                var active = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.OperationalStatus == OperationalStatus.Up
                        && item.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .ToArray();
                var withGateway = new List<NetworkInterface>();
                foreach (var nic in active)
                {
                    // If reading an adapter's IP properties throws, that adapter is treated as
                    // having no gateway and is still logged.
                    bool gateway = false;
                    try
                    {
                        gateway = nic.GetIPProperties().GatewayAddresses.Count > 0;
                    }
                    catch { }
                    if (gateway) withGateway.Add(nic);
                    AddTechnical("رابط شبکه فعال", nic.Name + "; Type=" + nic.NetworkInterfaceType + "; Speed=" + nic.Speed);
                }

                // The rules are: no active adapter gives an Error, active adapters without any
                // gateway give a Warning, and at least one adapter with a gateway gives OK listing
                // those adapters.
                if (active.Length == 0)
                    Add(DiagnosticLevel.Error, "اتصال شبکه", "رابط شبکه فعال پیدا نشد.", "اتصال وای\u200Cفای یا کابل شبکه را برقرار کنید و دوباره بررسی را انجام دهید.", 34, actionKind: DiagnosticActionKind.NetworkSettings, actionLabel: "باز کردن تنظیمات شبکه");
                else if (withGateway.Count == 0)
                    Add(DiagnosticLevel.Warning, "اتصال شبکه", "رابط شبکه فعال است، اما دروازه خروجی شبکه پیدا نشد.", "بازشدن اینترنت را بررسی کنید. در شبکه سازمانی، مسیر خروجی باید توسط مدیر شبکه کنترل شود.", 34, actionKind: DiagnosticActionKind.NetworkSettings, actionLabel: "باز کردن تنظیمات شبکه");
                else
                    Add(DiagnosticLevel.Ok, "اتصال شبکه", "رابط شبکه فعال با مسیر خروجی پیدا شد: " + string.Join("، ", withGateway.Select(g => g.Name).ToArray()) + ".", "نتیجه قطعی دسترسی به پورت در بخش ارتباط با سرور نمایش داده می\u200Cشود.", 34);
            }
            catch (Exception ex)
            {
                AddTechnical("خطای بررسی رابط شبکه", ex.Message);
            }
            TestActiveConnections();
            TestServerEndpoints();
            TestProxy();
            TestWindowsFirewall();
            TestDnsNames();
            // The Info finding appears only when UnifiedDirect.Configured is true. Its advice text
            // depends on UnifiedDirect.Enabled, and it is added after all the other network
            // findings.
            if (UnifiedDirect.Configured)
                Add(DiagnosticLevel.Info, "اتصال ابزار", UnifiedDirect.Describe(),
                    UnifiedDirect.Enabled
                        ? "آزمون\u200Cهای شبکهٔ همین ابزار بدون پروکسی ویندوز و از کارت شبکهٔ فیزیکی انجام شد. آزمون Ping و تبدیل نام (DNS) همیشه با تنظیمات ویندوز انجام می\u200Cشود."
                        : "تیک «اتصال مستقیم به اینترنت» برداشته شده بود.",
                    60);
        }
    }
}
