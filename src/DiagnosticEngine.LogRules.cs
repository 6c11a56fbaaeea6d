/*
 * Scans the client's log text against a fixed list of regex rules and turns each matching rule
 * into a user finding through Add, after first reporting the ID registration state. FindLogSignals
 * strips noise, builds the rules, and decides whether a service fault or a rejected ID explains
 * the rest. For each remaining rule it calls CountRuleHits to split matching lines into recent,
 * older and self-caused hits, then MilelixLogWindow.Judge picks the severity. CountRuleHits walks
 * the lines in order and keeps per-segment anchors (last service start, last primary failure) that
 * reset at every "--- " header, so lines must arrive in log order. TestWrongCard separately lists
 * network adapters and reports a wrong card, except on redirected runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Returns how many findings it added from registration, the service fault and the log
        /// rules; notes written with AddTechnical are never counted.
        /// </summary>
        private int FindLogSignals(string text)
        {
            // Every later match, including the service-fault test, the DNS check and the per-line
            // counting, runs on this stripped text rather than the raw input.
            text = StripLogNoise(text);
            List<LogRule> logRules = BuildLogRules();
            int count = 0;
            // Lines written while this tool itself stopped the program are not counted.
            List<MilelixSelfStops.Span> selfStops = MilelixSelfStops.Current();
            // The stop spans are listed in the technical section only when at least one exists;
            // they are still passed to CountRuleHits either way.
            if (selfStops.Count > 0)
            {
                AddTechnical(
                    "بازه‌های بستن dalmeza‌دسک به دست همین ابزار (در شمارش لاگ حساب نمی‌شود)",
                    MilelixSelfStops.Describe(selfStops));
            }
            // The service-fault pattern is tested only on the text that WithoutCovered returns for
            // the stop spans, in line with the rule that lines written during the tool's own stops
            // do not count.
            bool internalServiceIssue = InternalServiceIssuePattern.IsMatch(MilelixSelfStops.WithoutCovered(text, selfStops));
            // Removing the dns rule outright, rather than skipping it later, also keeps
            // dnsSeenInLog false and keeps the rule out of the loop and the warning cap.
            if (UnifiedDns.SkipByUser)
            {
                logRules.RemoveAll(delegate(LogRule rule) { return rule.Code == "dns"; });
            }
            // DNS counts as a secondary symptom only when its line appears in the logs.
            bool dnsSeenInLog = logRules.Any(delegate(LogRule rule)
                { return rule.Code == "dns" && rule.Pattern.IsMatch(text); });
            // A missing scan becomes an empty RegistrationScan, so every later flag read sees its
            // defaults instead of failing on null.
            RegistrationScan registrationScan = run.Registration ?? new RegistrationScan();
            // Registration findings come first: a rejected ID explains the rest.
            count += AddRegistrationFindings(registrationScan);

            // Exactly one service finding is added, chosen in this order: rejected ID, no Windows
            // service installed, service running now, and otherwise an Error with the repair
            // action. The explicit == false and == true tests mean that a state which is neither
            // value falls through to the Error branch.
            if (internalServiceIssue)
            {
                // The wording tells whether only fresh events after clearing were scanned
                // (FreshLogScan) or the whole chosen window.
                string fromLogs = run.FreshLogScan ? "در رخدادهای جدید پس از پاک‌سازی" : "در لاگ‌های بازه انتخاب‌شده";
                if (registrationScan.Rejected)
                {
                    Add(DiagnosticLevel.Info, "قطع سرویس در گذشته", fromLogs + " نشانهٔ قطع سرویس dalmeza‌دسک دیده شد.",
                        "علت اصلی ردیف «شناسه روی سرور پذیرفته نمی‌شود» است؛ توقف و اجرای دوبارهٔ سرویس آن را حل نمی‌کند.",
                        78);
                }
                else if (this.ServiceInstalledNow == false)
                {
                    Add(DiagnosticLevel.Info, PortableTitle,
                        "dalmeza‌دسک روی این رایانه بدون سرویس ویندوز (نسخهٔ قابل‌حمل) اجرا می‌شود؛ "
                        + "پیام «سرویس اجرا نشده» در لاگ برای همین است و خطا نیست.",
                        "برای اتصال‌های معمولی اقدامی لازم نیست. اگر می‌خواهید وقتی کسی پشت این رایانه نیست هم به آن وصل شوید "
                        + "(پس از ورود به ویندوز و بدون باز بودن پنجره)، dalmeza‌دسک را از vendor-downloads.example نصب کنید.",
                        78);
                }
                else if (this.ServiceRunningNow == true)
                {
                    Add(DiagnosticLevel.Info, "قطع سرویس در گذشته", fromLogs + " نشانهٔ قطع سرویس dalmeza‌دسک دیده شد، ولی سرویس ویندوز الان در حال اجراست.",
                        "اقدامی لازم نیست. اگر اتصال باز هم قطع شد، در پنجره اصلی dalmeza‌دسک «اجرای سرویس» را بزنید.",
                        78);
                }
                else
                {
                    Add(DiagnosticLevel.Error, "سرویس dalmeza‌دسک اجرا نیست یا در دسترس نیست",
                        fromLogs + " نشانه‌ای دیده شد که سرویس داخلی dalmeza‌دسک اجرا نشده یا برنامه به آن دسترسی ندارد.",
                        "در پنجره اصلی dalmeza‌دسک روی گزینه «اجرای سرویس» بزنید. چند ثانیه صبر کنید تا سرویس فعال شود. اگر سرویس فعال نشد، "
                        + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.",
                        78,
                        "", "مشاهده تصویر محل گزینه «اجرای سرویس»", true, DiagnosticActionKind.RepairService, "راه‌اندازی و ترمیم سرویس");
                }
                // One count for the service finding, whichever branch produced it.
                count++;
                // The DNS lines are only noted here as technical detail; the loop below drops the
                // dns rule whenever internalServiceIssue is set.
                if (dnsSeenInLog)
                {
                    AddTechnical("همبستگی خطاهای لاگ", "InternalServiceIssue=True; DNS signal treated as secondary and hidden");
                }
            }

            // The text is split into lines lazily, on the first rule whose pattern matches
            // anywhere, and the same array is then reused for all later rules.
            string[] lines = null;
            int warningFindings = 0;
            foreach (LogRule logRule in logRules)
            {
                // With a service fault, DNS lines are only a secondary symptom.
                if (internalServiceIssue && logRule.Code == "dns")
                {
                    continue;
                }
                // A cheap whole-text test first; a match here can still give zero counted hits
                // once exclusions, stop spans, echoes and the start band are applied per line.
                if (!logRule.Pattern.IsMatch(text)) continue;
                if (lines == null) lines = text.Split('\n');
                // The same instant is passed to CountRuleHits, Judge and Describe, so recency is
                // measured against one clock reading per rule.
                DateTime windowNow = DateTime.Now;
                MilelixLogWindow.RuleCount counted = CountRuleHits(
                    logRule, lines, windowNow, selfStops);
                // Self-caused hits are reported even when nothing else counted, so the technical
                // section explains a rule that matched but produced no finding.
                if (counted.SelfCaused > 0)
                {
                    AddTechnical(
                        "خطوط لاگ هنگام بستن dalmeza‌دسک به دست همین ابزار",
                        logRule.Code + "=" + counted.SelfCaused);
                }
                // A rule whose every matching line was filtered out adds no finding and does not
                // change count.
                if (counted.Total == 0) continue;
                // The age of the hits decides whether the rule blames the current state.
                MilelixLogWindow.Verdict verdict = MilelixLogWindow.Judge(logRule.Code, counted, windowNow);
                string timeNote = MilelixLogWindow.Describe(verdict, counted, windowNow);

                // With a rejected ID, the codes in RejectionHides always become Info rows pointing
                // at the rejection row, whatever their verdict, and they are counted without
                // touching the warning cap.
                if (registrationScan.Rejected && RejectionHides(logRule.Code))
                {
                    // The ID itself was rejected: these lines are its symptom.
                    Add(DiagnosticLevel.Info, logRule.Title + " (پیامد ردشدن شناسه)",
                        logRule.Finding + timeNote,
                        "در این حالت تغییر اینترنت یا شبکه و اجرای دوبارهٔ سرویس کمکی نمی‌کند؛ ردیف «شناسه روی سرور پذیرفته نمی‌شود» را ببینید.",
                        78);
                    count++;
                    continue;
                }
                // Only a Warning keeps the rule's own solution and action button; Blip and every
                // other verdict get fixed text and no action.
                if (verdict == MilelixLogWindow.Verdict.Warning)
                {
                    Add(DiagnosticLevel.Warning, logRule.Title, logRule.Finding + timeNote, logRule.Solution,
                        78, null, null, false, logRule.ActionKind, logRule.ActionLabel);
                }
                else if (verdict == MilelixLogWindow.Verdict.Blip)
                {
                    Add(DiagnosticLevel.Info, logRule.Title + " (قطع کوتاه، برطرف شد)", logRule.Finding + timeNote,
                        "اقدامی لازم نیست؛ این قطع کوتاه خودش برطرف شد. اگر بارها تکرار شد، بسته گزارش را برای پشتیبانی بفرستید.",
                        78);
                }
                else
                {
                    Add(DiagnosticLevel.Info, logRule.Title + " (در گذشته)", logRule.Finding + timeNote,
                        "در ۳ ساعت اخیر تکرار نشده است و اقدامی لازم نیست. "
                        + "اگر مشکل دوباره پیش آمد، همان موقع بررسی تازه را اجرا کنید.",
                        78);
                }
                // The cap test runs after the finding is added, so the eighth warning is still
                // shown; rules later in BuildLogRules order are then never examined, even ones
                // that would only have given Info.
                count++;
                // At most eight warning findings from the logs.
                if (verdict == MilelixLogWindow.Verdict.Warning && ++warningFindings >= 8) break;
            }
            return count;
        }

        /// <summary>Rules that only describe the consequence of a rejected ID.</summary>
        internal static bool RejectionHides(string code)
        {
            // Only these four network-failure codes are treated as symptoms of a rejected ID; dns,
            // tls, relay and the others keep their normal severity.
            return code == "timeout" || code == "rendezvous"
                || code == "connection-refused" || code == "connection-reset";
        }

        /// <summary>Turns the registration scan into plain-language findings.</summary>
        private int AddRegistrationFindings(RegistrationScan scan)
        {
            // The first chain adds at most one of rejected, replies lost, not registered, or an Ok
            // state line. The Ok line is not counted. TOO_FREQUENT and handshake findings are
            // added independently and counted; the address-change and update-server rows are added
            // but never counted.
            int count = 0;
            if (scan.Rejected)
            {
                Add(DiagnosticLevel.Error, "شناسه روی سرور پذیرفته نمی‌شود", RegistrationLog.RejectedFinding(scan), RegistrationLog.RejectedSolution(this.run.InstalledVersion),
                    77);
                count++;
            }
            else if (scan.RepliesLost)
            {
                // Lost replies are an Error while the ID is not registered and a Warning
                // otherwise.
                Add(scan.NotRegistered ? DiagnosticLevel.Error : DiagnosticLevel.Warning,
                    "پاسخ سرورهای dalmeza به این رایانه نمی‌رسد", MilelixReplyLoss.Finding(scan),
                    MilelixReplyLoss.Steps(), 77);
                count++;
            }
            else if (scan.NotRegistered)
            {
                Add(DiagnosticLevel.Warning, "ثبت در سرور انجام نمی‌شود",
                    RegistrationLog.NotRegisteredFinding(scan),
                    RegistrationLog.NotRegisteredSolution(scan, this.run.InstalledVersion), 77);
                count++;
            }
            else
            {
                string state = RegistrationLog.StateFinding(scan);
                // StateFinding can return null, and then no Ok row is added.
                if (state != null)
                {
                    Add(DiagnosticLevel.Ok, "وضعیت ثبت شناسه در سرور", state, "در این بخش اقدامی لازم نیست.", 77);
                }
            }
            if (scan.TooFrequent > 0)
            {
                // Only a recent pushback can raise a warning.
                bool recent = scan.LastTooFrequent.HasValue
                    && DateTime.Now - scan.LastTooFrequent.Value <= RecentLogWindow;
                // A cloned-looking pattern both changes the title and can raise the finding to
                // Warning even while the machine is registered now.
                bool cloned = RegistrationLog.LooksCloned(scan);
                // Warning needs all three: a pushback within RecentLogWindow, replies not lost,
                // and either not registered now or cloned. For example, a recent pushback on a
                // machine that is registered now and does not look cloned stays Info.
                Add(recent && !scan.RepliesLost && (!scan.RegisteredNow || cloned) ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    cloned ? "احتمال شناسهٔ تکراری روی رایانهٔ دیگر (TOO_FREQUENT)"
                           : "پاسخ «تکرار زیاد» از سرور شناسه (TOO_FREQUENT)",
                    RegistrationLog.TooFrequentFinding(scan), RegistrationLog.TooFrequentSolution(scan), 77);
                count++;
            }
            if (scan.HandshakeFailures > 0)
            {
                // Handshake failures are a Warning only when the machine is not registered now, no
                // UDP reply was seen and scan.Explicit is false; any one of those facts makes them
                // Info.
                bool dominant = !scan.RegisteredNow && scan.UdpReplies.Count == 0 && !scan.Explicit;
                Add(dominant ? DiagnosticLevel.Warning : DiagnosticLevel.Info, "ثبت از راه TCP با سرور سازگار نیست",
                    RegistrationLog.HandshakeFinding(scan), RegistrationLog.HandshakeSolution(), 77);
                count++;
            }
            string addressChange = RegistrationLog.AddressChangeFinding(scan);
            if (addressChange != null)
            {
                // The solution depends on the split counts: zero failures after the change with
                // some before says the errors belong to the previous network; any other mix gets
                // the neutral text.
                Add(DiagnosticLevel.Info, "تغییر کارت یا نشانی شبکه", addressChange,
                    (scan.FailuresAfterChange == 0 && scan.FailuresBeforeChange > 0)
                        ? "پس از تغییر نشانی، خطای ارتباطی دیده نشد؛ خطاهای پیش از آن مربوط به شبکهٔ قبلی است."
                        : "شمارش جداگانه نشان می‌دهد خطاها مال کدام شبکه است.",
                    77);
            }
            string behind = RegistrationLog.UpdateServerFinding(scan);
            if (behind != null)
            {
                Add(DiagnosticLevel.Warning, "سرور به‌روزرسانی نسخهٔ قدیمی‌تر اعلام می‌کند", behind,
                    "از این رایانه اقدامی لازم نیست؛ پشتیبانی dalmeza باید نسخهٔ اعلام‌شده در سرور به‌روزرسانی را درست کند.",
                    77);
            }
            return count;
        }

        /// <summary>Counts the lines matching a bare pattern and reads the time of the last one.</summary>
        internal static void CountRuleHits(Regex pattern, string[] lines,
            out int hits, out DateTime? last)
        {
            // The bare pattern is wrapped in a LogRule that sets only Pattern, so it passes
            // through the same per-line logic as a full rule while its other members keep
            // LogRule's defaults.
            CountRuleHits(new LogRule { Pattern = pattern }, lines, out hits, out last);
        }

        /// <summary>Reads the timestamp of a log line, or null for a line without one.</summary>
        private static DateTime? LineTime(string line)
        {
            // A null line is treated as empty, and MilelixLogTime.Parse is only reached for lines
            // that match LogLineStamp.
            if (!LogLineStamp.IsMatch(line ?? ""))
            {
                return null;
            }
            return MilelixLogTime.Parse(line);
        }

        /// <summary>Counts the matching lines of one rule and the time of the last one.</summary>
        internal static void CountRuleHits(LogRule rule, string[] lines,
            out int hits, out DateTime? last)
        {
            // Uses the current time and no stop spans, and returns only Total and Last from the
            // full count.
            MilelixLogWindow.RuleCount counted = CountRuleHits(rule, lines, DateTime.Now);
            hits = counted.Total;
            last = counted.Last;
        }

        internal static MilelixLogWindow.RuleCount CountRuleHits(
            LogRule rule, string[] lines, DateTime now)
        {
            // Passes no stop spans, so the split comes only from exclusions, echoes, the start
            // band and the age window.
            return CountRuleHits(rule, lines, now, null);
        }

        /// <summary>Counts the matching lines of one rule, split into recent and older
        /// hits; lines in the tool's own stop windows are counted apart.</summary>
        internal static MilelixLogWindow.RuleCount CountRuleHits(
            LogRule rule, string[] lines, DateTime now,
            IList<MilelixSelfStops.Span> selfStops)
        {
            // lastStart and lastPrimary are the per-segment anchors. Both are cleared at each "---
            // " header, so a start or failure in one file never affects lines in the next.
            MilelixLogWindow.RuleCount counted = new MilelixLogWindow.RuleCount();
            DateTime? lastStart = null;
            DateTime? lastPrimary = null;
            foreach (string line in lines)
            {
                // Registration times are collected from every line before any other test,
                // regardless of the rule, so each call builds the same Registered list and latest
                // LastRegistered.
                if (MilelixLogWindow.RegisteredAgain.IsMatch(line))
                {
                    DateTime? registered = LineTime(line);
                    if (registered.HasValue)
                    {
                        counted.Registered.Add(registered.Value);
                        if (!counted.LastRegistered.HasValue || registered.Value > counted.LastRegistered.Value)
                        {
                            counted.LastRegistered = registered;
                        }
                    }
                }
                // A file header starts a new segment: anchors do not carry over.
                if (line.StartsWith("--- ", StringComparison.Ordinal))
                {
                    // A header line is never a hit, because the loop moves on right after clearing
                    // the anchors.
                    lastStart = null;
                    lastPrimary = null;
                    continue;
                }
                // A primary failure line moves the anchor only when RegistrationLog.LineTime can
                // read its time, and the line itself still goes on to be tested as a hit.
                if (PrimaryFailureLine.IsMatch(line))
                {
                    DateTime? primary = RegistrationLog.LineTime(line);
                    if (primary.HasValue)
                    {
                        lastPrimary = primary;
                    }
                }
                else if (lastPrimary.HasValue && EchoFailureLine.IsMatch(line))
                {
                    // The echoed copy of a failure already seen is not counted twice.
                    DateTime? echo = RegistrationLog.LineTime(line);
                    // Duration makes the window symmetric, so an echo stamped slightly before its
                    // primary is also dropped. The skip happens before the rule test, so the echo
                    // is counted under no rule at all.
                    if (echo.HasValue && (echo.Value - lastPrimary.Value).Duration() <= EchoWindow)
                    {
                        continue;
                    }
                }
                DateTime? stamp = null;
                // Start markers are tracked only for rules that ask for a start band. The marker's
                // own stamp is kept, so a marker line that is also a hit is not parsed twice.
                if (rule.IgnoreAfterStart > TimeSpan.Zero && ServiceStartMarker.IsMatch(line))
                {
                    stamp = LineTime(line);
                    if (stamp.HasValue)
                    {
                        lastStart = stamp;
                    }
                }
                if (!RuleHitsLine(rule, line)) continue;
                if (!stamp.HasValue)
                {
                    stamp = LineTime(line);
                }
                // A self-caused hit increments only SelfCaused and leaves Total, Recent and Older
                // untouched.
                if (MilelixSelfStops.Covered(selfStops, stamp))
                {
                    counted.SelfCaused++;
                    continue;
                }
                // Lines printed right after a process start are ignored for rules that ask so.
                bool inStartBand = rule.IgnoreAfterStart > TimeSpan.Zero
                    && lastStart.HasValue && stamp.HasValue
                    && stamp.Value >= lastStart.Value
                    && stamp.Value - lastStart.Value <= rule.IgnoreAfterStart;
                // For the permission rule's 30 seconds: with a start at 10:00:00, a hit at
                // 10:00:25 is skipped and one at 10:00:31 counts. A hit stamped before the start,
                // or a line without a time, is never in the band.
                if (inStartBand) continue;

                // Total includes lines without a readable time, and it always equals Recent plus
                // Older.
                counted.Total++;
                if (stamp.HasValue && (!counted.Last.HasValue || stamp.Value > counted.Last.Value))
                {
                    counted.Last = stamp;
                }
                // A line without a time counts as Recent because its age is unknown, but it cannot
                // move FirstRecent or LastRecent.
                if (!stamp.HasValue || now - stamp.Value <= RecentLogWindow)
                {
                    counted.Recent++;
                    if (stamp.HasValue)
                    {
                        if (!counted.FirstRecent.HasValue || stamp.Value < counted.FirstRecent.Value)
                        {
                            counted.FirstRecent = stamp;
                        }
                        if (!counted.LastRecent.HasValue || stamp.Value > counted.LastRecent.Value)
                        {
                            counted.LastRecent = stamp;
                        }
                    }
                }
                else
                {
                    counted.Older++;
                }
            }
            return counted;
        }

        /// <summary>Describes how often a rule hit and how long ago the last hit was.</summary>
        internal static string DescribeHits(int hits, DateTime? last)
        {
            // Zero or negative hits yield an empty string, so callers can append the result
            // unconditionally.
            if (hits <= 0)
            {
                return string.Empty;
            }
            string text = " تعداد: " + hits + " بار";
            if (last.HasValue)
            {
                // The age is measured against the current clock, so a last time slightly in the
                // future has negative age and falls into the first band.
                TimeSpan age = DateTime.Now - last.Value;
                string ago;
                if (age.TotalMinutes < 1d)
                {
                    ago = "همین الان";
                }
                else if (age.TotalMinutes < 60d)
                {
                    // Ages are truncated rather than rounded: 59.9 minutes gives 59 minutes, 90
                    // minutes gives 1 in the hour unit, and 30 hours gives 1 in the day unit.
                    ago = (int)age.TotalMinutes + " دقیقه پیش";
                }
                else if (age.TotalHours < 24d)
                {
                    ago = (int)age.TotalHours + " ساعت پیش";
                }
                else
                {
                    ago = (int)age.TotalDays + " روز پیش";
                }
                // The clock time uses invariant HH:mm, so it shows 24-hour digits whatever the UI
                // culture is.
                text += "؛ آخرین بار " + ago + " (" + last.Value.ToString("HH:mm", CultureInfo.InvariantCulture) + ")";
            }
            return text + ".";
        }

        /// <summary>
        /// The list order is the order of the loop in FindLogSignals, so it decides which rules
        /// still run before the warning cap stops it.
        /// </summary>
        internal static List<LogRule> BuildLogRules()
        {
            List<LogRule> rules = new List<LogRule>();
            rules.Add(Rule("connection-refused", @"\b10061\b|connection refused|actively refused",
                "ردشدن اتصال در لاگ",
                "نشانه ردشدن اتصال از سوی مقصد در لاگ‌های بررسی‌شده دیده شد.",
                "نتیجه آزمایش پورت را بررسی کنید. اگر خطا با اینترنت‌های مختلف تکرار می‌شود، وضعیت سرویس و پورت مقصد باید توسط پشتیبانی بررسی شود.",
                exclude: @"\[connect-transport\] relay fallback"));
            // The exclude matches a udp registration_timeout line only while consecutive_failures
            // is below 3. For example, 2 is excluded but 3 or 12 is not, the same threshold at
            // which the rendezvous pattern starts to match such lines.
            rules.Add(Rule("timeout", @"\b10060\b|timed out|timeout|deadline.*(elapsed|exceeded)",
                "پایان مهلت اتصال در لاگ",
                "نشانه پایان مهلت انتظار برای ارتباط در لاگ‌های بررسی‌شده دیده شد.",
                "پایداری اینترنت را بررسی و آزمایش را با شبکه دیگری تکرار کنید. این خطا می‌تواند از تأخیر شبکه، مسدودبودن مسیر یا پاسخ‌ندادن مقصد باشد.",
                errorLevelOnly: true,
                exclude: @"failed to accept connection from|fix_key_down_timeout|\[health\]\s+tcp_handshake_failed\b|\[connect-transport\] relay fallback|registration_timeout\b(?=.*\btransport=udp\b)(?!.*\bconsecutive_failures=([3-9]|\d{2,})\b)|Windows IPC paths|\\pipe\\"));
            rules.Add(Rule("connection-reset", @"\b10054\b|connection reset|reset by peer|forcibly closed",
                "قطع‌شدن ارتباط در لاگ",
                "نشانه قطع‌شدن ارتباط پس از برقراری اولیه در لاگ‌های بررسی‌شده دیده شد.",
                "اتصال را بدون فیلترشکن و سپس با اینترنت دیگری آزمایش کنید. اگر تکرار شد، زمان دقیق قطع ارتباط را همراه بسته گزارش ارسال کنید."));
            rules.Add(Rule("dns", @"\b11001\b|no such host|host not found|failed to resolve|could not resolve|name resolution",
                "خطای تبدیل نام سرور در لاگ",
                "نشانه مشکل در تبدیل نام سرور به نشانی شبکه در لاگ‌های بررسی‌شده دیده شد.",
                "اینترنت و تنظیمات نام دامنه شبکه را بررسی کنید. در شبکه سازمانی، مدیر شبکه باید سرویس نام دامنه را کنترل کند.",
                DiagnosticActionKind.CheckDns, "بررسی و اصلاح DNS",
                exclude: "stun ipv6|ipv6 socket|public ipv6"));
            rules.Add(Rule("tls", @"certificate.*(expired|invalid|verify|unknown|not yet valid)|tls.*(fail|error)|ssl.*(fail|error)|clock\s*skew|time.*out.of.sync",
                "خطای گواهی یا ساعت سیستم در لاگ",
                "نشانه خطای گواهی یا ارتباط امن در لاگ‌های بررسی‌شده دیده شد.",
                "تنظیمات ساعت ویندوز را باز کنید، تاریخ، ساعت و منطقه زمانی را همگام کنید. اگر زمان صحیح است، گزارش را برای بررسی گواهی مقصد ارسال کنید.",
                DiagnosticActionKind.DateTimeSettings, "باز کردن تنظیمات ساعت",
                exclude: @"with rustls\b|\bconnection secured\b|\bsuccessfully\b"));
            rules.Add(Rule("server-key", @"key mismatch|wrong key|invalid public key|public key.*(invalid|mismatch)|key.*not match",
                "ناهماهنگی کلید سرور در لاگ",
                "نشانه ناهماهنگی یا نامعتبر بودن کلید ارتباطی سرور در لاگ‌های بررسی‌شده دیده شد.",
                "نشانی و کلید سرور ثبت‌شده در dalmeza‌دسک باید با اطلاعات معتبر dalmeza تطبیق داده شود. تنظیمات را حذف نکنید و بسته گزارش را ارسال کنید."));
            // In ([3-9]|\d{2,}) a single digit must be 3 to 9, while any two or more digits match,
            // so 10 and above count.
            rules.Add(Rule("rendezvous", @"rendezvous.*(fail|error|unreachable)|failed.*rendezvous|\[health\]\s+(tcp_connect_failed|registration_send_failed|online_query_failed|online_query_no_server_response|connection_timeout|mediator_host_stopped|mediator_cycle_has_no_rendezvous_servers)\b|\[health\]\s+registration_timeout\b.*\bconsecutive_failures=([3-9]|\d{2,})\b",
                "اختلال ارتباط با سرور شناسایی در لاگ",
                "نشانه اختلال ارتباط با سرور شناسایی در بخش پایانی لاگ دیده شد.",
                "نتیجه پورت و وضعیت اینترنت را بررسی کنید. اگر در چند شبکه تکرار شد، بسته گزارش را برای بررسی سرور ارسال کنید.",
                errorLevelOnly: true,
                exclude: @"(?-i:ID_NOT_EXIST|OFFLINE\b)|id does not exist|peer is offline|remote desktop is offline"));
            rules.Add(Rule("relay", @"relay.*(fail|error|unreachable)|failed.*relay",
                "اختلال سرور واسط ارتباط در لاگ",
                "نشانه ناموفق‌بودن ارتباط واسط در بخش پایانی لاگ دیده شد.",
                "هر دو طرف اتصال، اینترنت دیگری را آزمایش کنند. اگر خطا ادامه دارد، گزارش برای بررسی مسیر واسط ارسال شود.",
                exclude: @"\[connect-transport\] relay fallback|/api/relay-config|\[connect-summary\](?=.*\btransport=none\b)|\[connect-result\]"));
            // This is the only rule with a start band: its matches within 30 seconds after a
            // service start marker in the same segment are ignored.
            rules.Add(Rule("permission", @"permission denied|access is denied|access denied|\b10013\b",
                "محدودیت دسترسی در لاگ",
                "نشانه نداشتن مجوز کافی برای یک عملیات در بخش پایانی لاگ دیده شد.",
                "اگر اتصال درست کار می‌کند، اقدامی لازم نیست. اگر مشکلی هست، بررسی کنید که آنتی‌ویروس یا نرم‌افزار امنیتی جلوی dalmeza‌دسک را نگرفته باشد و سرویس را با "
                + MilelixButtonNumbers.Ref(MilelixButtonId.Run)
                + " ترمیم کنید. اگر خطا باقی ماند، زمان خطا را همراه گزارش ارسال کنید.",
                exclude: @"\bmouse_cursor service\b",
                ignoreAfterStart: TimeSpan.FromSeconds(30d)));
            // The trailing true is the errorLevelOnly argument, given by position after the action
            // label.
            rules.Add(Rule("proxy", @"407\s+proxy|proxy authentication|proxy.*(fail|error|refused|unreachable)|failed.*proxy",
                "خطای پروکسی در لاگ",
                "در لاگ‌های بررسی‌شده نشانه‌ای از خطا، رد اتصال یا احراز هویت پروکسی دیده شد.",
                "تنظیمات پروکسی ویندوز را باز و نشانی، پورت، فایل PAC و اطلاعات ورود را با مدیر شبکه بررسی کنید. سپس با اینترنت دیگری آزمایش و بررسی تازه را اجرا کنید.",
                DiagnosticActionKind.ProxySettings, "باز کردن تنظیمات پروکسی", true));
            rules.Add(Rule("gpu", @"dxgi_error_device_(removed|hung|reset)|device\s+lost|gpu.*(crash|hang|fail|error)|d3d(11|12)?.*(fail|error)|directx.*(fail|error)|renderer.*(fail|error)",
                "خطای کارت گرافیک یا درایور در لاگ",
                "نشانه توقف، از دست رفتن دستگاه گرافیکی یا خطای DirectX/Renderer در لاگ‌های بررسی‌شده دیده شد.",
                "در مدیریت دستگاه‌ها وضعیت Display adapters را بررسی کنید، درایور رسمی کارت گرافیک را نصب یا به‌روزرسانی و ویندوز را Restart کنید.",
                DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها"));
            // The (?<!virtual_) lookbehind keeps virtual_display from matching the display
            // alternatives, and the exclude passed by position below covers the same names again.
            rules.Add(Rule("capture", @"(capture|(?<!virtual_)display|duplication).*(fail|error)|failed.*(capture|(?<!virtual_)display)",
                "اختلال دریافت تصویر در لاگ",
                "نشانه ناموفق‌بودن دریافت یا ضبط تصویر نمایشگر در بخش پایانی لاگ دیده شد.",
                "درایور کارت گرافیک را به‌روز کنید، برنامه را پس از راه‌اندازی مجدد ویندوز اجرا کنید و با نمایشگر اصلی آزمایش کنید.",
                DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها", true,
                "dylib_virtual_display|virtual_display"));
            rules.Add(Rule("decoder", @"(decoder|decode|codec).*(fail|error)|failed.*(decoder|decode|codec)",
                "اختلال پردازش تصویر در لاگ",
                "نشانه خطا در رمزگشایی یا پردازش تصویر در بخش پایانی لاگ دیده شد.",
                "بررسی خودکار کدک سخت‌افزاری و اینترنت را باز کنید و برای مشکل تصویر، یک کدک جایگزین را آزمایش کنید. اگر مشکل باقی ماند، درایور و گزارش خطا بررسی شوند.",
                DiagnosticActionKind.CodecGuide, "بررسی خودکار کدک سخت‌افزاری و اینترنت"));
            return rules;
        }

        private static LogRule Rule(string code, string pattern, string title, string finding, string solution,
            DiagnosticActionKind actionKind = DiagnosticActionKind.None, string actionLabel = null,
            bool errorLevelOnly = false, string exclude = null, TimeSpan? ignoreAfterStart = null)
        {
            // Both the pattern and the exclude use these options, so all matching is
            // case-insensitive and culture-invariant, and each regex is compiled once when the
            // rules are built.
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
            LogRule rule = new LogRule();
            rule.ErrorLevelOnly = errorLevelOnly;
            rule.IgnoreAfterStart = ignoreAfterStart ?? TimeSpan.Zero;
            rule.Exclude = exclude == null ? null : new Regex(exclude, options);
            rule.Code = code;
            rule.Pattern = new Regex(pattern, options);
            rule.Title = title;
            rule.Finding = finding;
            // The stored Solution is the text returned by MilelixGuidance.ForResult for this
            // action, while ActionKind and ActionLabel are also kept for the action button.
            rule.Solution = MilelixGuidance.ForResult(solution, actionKind, actionLabel);
            rule.ActionKind = actionKind;
            rule.ActionLabel = actionLabel;
            return rule;
        }

        /// <summary>
        /// Gathers folders from three sources: registered installations, the executable found by
        /// NativeMilelixServiceSetup, and dorsandesk folders under the Program Files roots. Each
        /// source is wrapped in its own try, so a failure in one still lets the others run.
        /// </summary>
        internal static List<string> InstalledProgramFolders()
        {
            List<string> folders = new List<string>();
            try
            {
                foreach (MilelixInstallationInfo installation in FindInstalledApplications(null))
                {
                    if (!string.IsNullOrWhiteSpace(installation.InstallLocation))
                    {
                        // Surrounding quotes and spaces are trimmed before environment variables
                        // are expanded, so a quoted registry value still becomes a usable path.
                        folders.Add(Environment.ExpandEnvironmentVariables(installation.InstallLocation.Trim().Trim('"')));
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The empty callback discards progress text from the setup helper.
                string executable = new NativeMilelixServiceSetup(delegate(string t) { }).FindExecutable(false);
                if (!string.IsNullOrWhiteSpace(executable))
                {
                    folders.Add(Path.GetDirectoryName(executable));
                }
            }
            catch
            {
            }
            Environment.SpecialFolder[] roots =
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            };
            foreach (Environment.SpecialFolder root in roots)
            {
                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(root), "dorsandesk");
                    if (File.Exists(Path.Combine(folder, "dorsandesk.exe")))
                    {
                        folders.Add(folder);
                    }
                }
                catch
                {
                }
            }
            // Blank entries, such as a null directory name, are dropped, and duplicates that
            // differ only in letter case are merged, keeping the first one found.
            return folders
                .Where(delegate(string f) { return !string.IsNullOrWhiteSpace(f); })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void TestWrongCard()
        {
            // A redirected run analyses foreign logs; the live adapter table does not apply.
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;

            string wrongCardMessage = null;
            // The callback sends every message to the technical section except lines starting with
            // "Adapter: ", which are left out because the adapter list is written below.
            NativeWrongCardOps ops = new NativeWrongCardOps(delegate(string t)
            {
                if (t.StartsWith("Adapter: ", StringComparison.Ordinal))
                {
                    return;
                }
                AddTechnical("کارت شبکهٔ سرویس", t);
            });
            try
            {
                // A failure while listing adapters is reported but does not stop the wrong-card
                // check that follows.
                List<CardAdapter> adapters = ops.Adapters();
                IPAddress chosen;
                CardAdapter picked = MilelixCardSelection.Pick(adapters, out chosen);
                // Loopback adapters are omitted from the list. The picked card is recognised by
                // reference equality with the result of Pick.
                foreach (CardAdapter card in adapters.Where(
                    delegate(CardAdapter a) { return a.Type != NetworkInterfaceType.Loopback; }))
                {
                    AddTechnical("کارت شبکه", MilelixCardSelection.Describe(card, card == picked));
                }
            }
            catch (Exception adapterException)
            {
                AddTechnical("فهرست کارت‌های شبکه خوانده نشد", adapterException.Message);
            }
            try
            {
                // A null result means no wrong card was found, and no finding is added.
                wrongCardMessage = MilelixWrongCard.Detect(ops);
            }
            catch (Exception wrongCardException)
            {
                AddTechnical("بررسی کارت شبکهٔ سرویس کامل نشد", wrongCardException.Message);
            }
            if (wrongCardMessage != null)
            {
                Add(DiagnosticLevel.Warning,
                    "اتصال برنامه از کارت شبکهٔ نادرست",
                    wrongCardMessage,
                    "ابزار یکپارچه این مورد را خودکار اصلاح می‌کند: گزینهٔ «اینترنت مستقیم» dalmeza‌دسک خاموش و سرویس دوباره اجرا می‌شود. "
                    + "اگر باقی ماند، در dalmeza‌دسک «تنظیمات ← شبکه» (اول «باز کردن قفل») گزینهٔ «اینترنت مستقیم (بدون VPN و پروکسی سیستم)» را خاموش کنید و سرویس را دوباره اجرا کنید.",
                    45);
            }
        }
    }

}
