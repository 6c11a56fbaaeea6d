/*
 * The client's registration with its ID servers, read from its logs, and the wording of the rows
 * that tell its state.
 *
 * Lines keep the client's layout "[yyyy-MM-dd HH:mm:ss.ffffff +hh:mm] LEVEL [src/file.rs:NN]
 * message"; the tag may also be written "[rendezvous-health]". The forms read:
 *   [health] registration_result server=<host:port> transport=<udp|tcp> result=<NAME>
 *       the ID server's answer: OK registers, UUID_MISMATCH or ID_EXISTS rejects the ID,
 *       TOO_FREQUENT pushes back; any answer over udp is a UDP reply from that host.
 *   [health] registration_timeout server=<host:port> transport=<udp|tcp> consecutive_failures=N
 *   [health] registration_send_failed | tcp_connect_failed | connection_timeout ...
 *   UDP rendezvous registration failed ...
 *       an attempt without an answer; a udp registration_timeout is a reply that did not come.
 *   [health] tcp_handshake_failed server=<host:port> ...
 *       the TCP handshake with the ID server broke (also an attempt without an answer).
 *   [health] local_address_changed from=<ip> to=<ip>
 *       the computer's own address or network card changed.
 *   [health] update_check offered=<version> running=<version>
 *       the update server's latest version next to the running one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class RegistrationScan
    {
        /// <summary>The last answer was OK and fewer than three attempts failed after it.</summary>
        public bool RegisteredNow;
        /// <summary>The last answer rejected the ID (RejectedResult) and no OK came after it.</summary>
        public bool Rejected;
        /// <summary>Three or more attempts failed since the last OK (or since the log began).</summary>
        public bool NotRegistered;
        /// <summary>Three or more UDP registrations timed out since the last UDP answer.</summary>
        public bool RepliesLost;
        /// <summary>
        /// The ID server's own answer shows in the log, so the state is told by the server and not
        /// only guessed from failures.
        /// </summary>
        public bool Explicit;
        public int TooFrequent;
        public DateTime? LastTooFrequent;
        /// <summary>OK answers between the first and the last TOO_FREQUENT.</summary>
        public int RegisteredBetweenPushbacks;
        public int HandshakeFailures;
        /// <summary>Failed attempts before and after the last address change.</summary>
        public int FailuresBeforeChange;
        public int FailuresAfterChange;
        /// <summary>Failed attempts since the last OK; UnansweredUdp counts the UDP time-outs since the last UDP answer.</summary>
        public int ConsecutiveFailures;
        public int UnansweredUdp;
        public DateTime? LastRegistered;
        public string RegisteredServer;
        public string RejectedResult;
        public DateTime? LastRejected;
        public DateTime? AddressChanged;
        public string AddressFrom;
        public string AddressTo;
        public string OfferedVersion;
        public string RunningVersion;
        /// <summary>
        /// The last time each ID server's UDP reply shows in the log, keyed by server address
        /// (the host, without the port).
        /// </summary>
        public readonly Dictionary<string, DateTime> UdpReplies = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The scan as one technical entry.</summary>
        public string Technical()
        {
            return "RegisteredNow=" + RegisteredNow + "; LastRegistered=" + RegistrationLog.Stamp(LastRegistered) + " " + (RegisteredServer ?? "-")
                + "; Rejected=" + Rejected + " " + (RejectedResult ?? "-") + "; NotRegistered=" + NotRegistered
                + "; ConsecutiveFailures=" + ConsecutiveFailures + "; RepliesLost=" + RepliesLost + "; UnansweredUdp=" + UnansweredUdp
                + "; Explicit=" + Explicit + "; TooFrequent=" + TooFrequent + " last " + RegistrationLog.Stamp(LastTooFrequent)
                + " registeredBetween=" + RegisteredBetweenPushbacks + "; HandshakeFailures=" + HandshakeFailures
                + "; AddressChange=" + (AddressFrom ?? "-") + ">" + (AddressTo ?? "-") + " " + RegistrationLog.Stamp(AddressChanged)
                + " before=" + FailuresBeforeChange + " after=" + FailuresAfterChange
                + "; UpdateServer=" + (OfferedVersion ?? "-") + "/" + (RunningVersion ?? "-")
                + "; UdpReplies=" + string.Join(",", UdpReplies.Select(r => r.Key + "@" + RegistrationLog.Stamp(r.Value)).ToArray());
        }
    }

    internal static class RegistrationLog
    {
        private const string Product = "درسان\u200Cدسک";
        // The failures that mean the registration lapsed: the server forgets an ID whose refresh
        // fails a few times, the same count at which the rendezvous log rule starts to match.
        private const int LapseCount = 3;
        private static readonly Regex Health = new Regex(@"\[(?:rendezvous-)?health\]\s+(\w+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex UdpFailed = new Regex(@"UDP rendezvous registration failed", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private sealed class Event
        {
            public DateTime Time;
            public string Kind;
            public string Line;
        }

        /// <summary>
        /// Reads the registration lines of the text in time order (a line without a stamp takes the
        /// time of the line before it) and fills the scan.
        /// </summary>
        internal static RegistrationScan Parse(string text)
        {
            var scan = new RegistrationScan();
            var events = new List<Event>();
            DateTime last = DateTime.MinValue;
            foreach (string line in (text ?? "").Split('\n'))
            {
                DateTime? time = LineTime(line);
                if (time.HasValue) last = time.Value;
                Match health = Health.Match(line);
                string kind = health.Success ? health.Groups[1].Value : UdpFailed.IsMatch(line) ? "udp_failed" : null;
                if (kind != null) events.Add(new Event { Time = last, Kind = kind, Line = line });
            }
            bool changed = false;
            int okSincePushback = 0;
            // OrderBy is stable, so lines of one second keep their order in the file.
            foreach (Event e in events.OrderBy(x => x.Time))
            {
                string transport = Value(e.Line, "transport");
                string server = Value(e.Line, "server");
                switch (e.Kind)
                {
                    case "registration_result":
                        string result = Value(e.Line, "result") ?? "";
                        scan.Explicit = true;
                        if (string.Equals(transport, "udp", StringComparison.OrdinalIgnoreCase) && server != null)
                        {
                            scan.UdpReplies[Host(server)] = e.Time;
                            scan.UnansweredUdp = 0;
                        }
                        if (result == "OK")
                        {
                            scan.RegisteredNow = true;
                            scan.Rejected = false;
                            scan.ConsecutiveFailures = 0;
                            scan.LastRegistered = e.Time;
                            scan.RegisteredServer = server;
                            if (scan.TooFrequent > 0) okSincePushback++;
                        }
                        else if (result == "UUID_MISMATCH" || result == "ID_EXISTS")
                        {
                            scan.Rejected = true;
                            scan.RegisteredNow = false;
                            scan.RejectedResult = result;
                            scan.LastRejected = e.Time;
                        }
                        else if (result == "TOO_FREQUENT")
                        {
                            scan.TooFrequent++;
                            scan.LastTooFrequent = e.Time;
                            scan.RegisteredBetweenPushbacks = okSincePushback;
                        }
                        break;
                    case "local_address_changed":
                        changed = true;
                        scan.AddressChanged = e.Time;
                        scan.AddressFrom = Value(e.Line, "from");
                        scan.AddressTo = Value(e.Line, "to");
                        scan.FailuresBeforeChange += scan.FailuresAfterChange;
                        scan.FailuresAfterChange = 0;
                        break;
                    case "update_check":
                        scan.OfferedVersion = Value(e.Line, "offered");
                        scan.RunningVersion = Value(e.Line, "running");
                        break;
                    case "registration_timeout":
                    case "registration_send_failed":
                    case "tcp_connect_failed":
                    case "connection_timeout":
                    case "tcp_handshake_failed":
                    case "udp_failed":
                        if (e.Kind == "tcp_handshake_failed") scan.HandshakeFailures++;
                        if (e.Kind == "registration_timeout" && string.Equals(transport, "udp", StringComparison.OrdinalIgnoreCase)) scan.UnansweredUdp++;
                        if (changed) scan.FailuresAfterChange++;
                        else scan.FailuresBeforeChange++;
                        if (++scan.ConsecutiveFailures >= LapseCount) scan.RegisteredNow = false;
                        break;
                }
            }
            scan.NotRegistered = !scan.RegisteredNow && !scan.Rejected && scan.ConsecutiveFailures >= LapseCount;
            scan.RepliesLost = scan.UnansweredUdp >= LapseCount;
            return scan;
        }

        /// <summary>The line's local time, as MilelixLogTime reads it.</summary>
        internal static DateTime? LineTime(string line)
        {
            return MilelixLogTime.Parse(line);
        }

        /// <summary>
        /// Pushbacks that keep coming while this computer still registers between them: another
        /// computer registers the same ID in turn, and the server finds the ID's registrations too
        /// frequent.
        /// </summary>
        internal static bool LooksCloned(RegistrationScan scan)
        {
            return scan.TooFrequent >= 3 && scan.RegisteredBetweenPushbacks >= 2;
        }

        /// <summary>The finding when the server rejected the ID.</summary>
        internal static string RejectedFinding(RegistrationScan scan)
        {
            string meaning = scan.RejectedResult == "ID_EXISTS"
                ? "این شناسه روی سرور پیش‌تر برای دستگاه دیگری گرفته شده است."
                : "این شناسه روی سرور به دستگاه دیگری (یا به کلید قبلی همین رایانه) تعلق دارد.";
            return "سرور شناسه ثبت این رایانه را با پاسخ «" + scan.RejectedResult + "» رد کرد (آخرین بار " + Stamp(scan.LastRejected)
                + ") و پس از آن ثبت موفقی در لاگ نیست. " + meaning
                + " تا این حل نشود کسی به این رایانه وصل نمی‌شود و خطاهای شبکهٔ لاگ پیامد همین است.";
        }

        /// <summary>The steps for a rejected ID.</summary>
        internal static string RejectedSolution(Version installed)
        {
            return UpdateFirst(installed) + "تغییر اینترنت یا اجرای دوبارهٔ سرویس کمکی نمی‌کند؛ بسته گزارش را همراه شناسهٔ این رایانه برای پشتیبانی درسان بفرستید تا ثبت شناسه روی سرور اصلاح شود.";
        }

        /// <summary>The finding when the registration lapsed.</summary>
        internal static string NotRegisteredFinding(RegistrationScan scan)
        {
            return "پس از " + (scan.LastRegistered.HasValue ? "آخرین ثبت موفق (" + Stamp(scan.LastRegistered) + ")" : "شروع لاگ")
                + " " + FreshRepairPlanner.Persian(scan.ConsecutiveFailures) + " تلاش پیاپی برای ثبت در سرور شناسه بی‌پاسخ ماند"
                + (scan.HandshakeFailures > 0 ? " (ردیف دست‌دهی TCP را هم ببینید)" : "")
                + "؛ تا ثبت انجام نشود، دیگران نمی‌توانند به این رایانه وصل شوند.";
        }

        /// <summary>The steps for a lapsed registration.</summary>
        internal static string NotRegisteredSolution(RegistrationScan scan, Version installed)
        {
            return UpdateFirst(installed) + "نتیجهٔ آزمایش پورت‌ها و اینترنت را بررسی کنید، VPN و پراکسی را یک بار خاموش کنید و با اینترنت دیگری (مثلاً اینترنت گوشی) آزمایش کنید."
                + " اگر با همه‌جا تکرار شد، بسته گزارش را برای پشتیبانی بفرستید.";
        }

        /// <summary>The Ok text for a computer registered now; null otherwise (no Ok row).</summary>
        internal static string StateFinding(RegistrationScan scan)
        {
            if (!scan.RegisteredNow) return null;
            return "شناسهٔ این رایانه روی سرور شناسه ثبت است؛ آخرین ثبت موفق " + Stamp(scan.LastRegistered)
                + (scan.RegisteredServer == null ? "" : " با سرور " + scan.RegisteredServer) + ".";
        }

        /// <summary>The finding for TOO_FREQUENT answers.</summary>
        internal static string TooFrequentFinding(RegistrationScan scan)
        {
            return "سرور شناسه " + FreshRepairPlanner.Persian(scan.TooFrequent) + " بار به ثبت این رایانه پاسخ «تکرار زیاد» (TOO_FREQUENT) داد؛ آخرین بار "
                + Stamp(scan.LastTooFrequent) + "."
                + (LooksCloned(scan) ? " میان این پاسخ‌ها ثبت موفق هم بود؛ این الگو یعنی رایانهٔ دیگری با همین شناسه به نوبت ثبت می‌شود." : "");
        }

        /// <summary>
        /// The steps for TOO_FREQUENT answers: a new ID for a copied computer, else waiting.
        /// </summary>
        internal static string TooFrequentSolution(RegistrationScan scan)
        {
            return LooksCloned(scan)
                ? "اگر ویندوز این رایانه از رایانهٔ دیگری کپی (کلون) شده یا پوشهٔ تنظیمات " + Product + " روی رایانهٔ دیگری هم هست، یکی از آن‌ها باید شناسهٔ تازه بگیرد؛ بسته گزارش را برای پشتیبانی بفرستید."
                : "معمولاً خودش برطرف می‌شود: چند دقیقه صبر کنید و " + Product + " را پشت سر هم نبندید و باز نکنید. اگر ادامه داشت، بسته گزارش را برای پشتیبانی بفرستید.";
        }

        /// <summary>The finding for failed TCP handshakes with the ID server.</summary>
        internal static string HandshakeFinding(RegistrationScan scan)
        {
            return FreshRepairPlanner.Persian(scan.HandshakeFailures) + " بار دست‌دهی TCP با سرور شناسه ناموفق بود"
                + (scan.RegisteredNow || scan.UdpReplies.Count > 0 ? "، ولی سرور از راه دیگر پاسخ داده است." : " و پاسخ دیگری هم از سرور دیده نشد.");
        }

        /// <summary>The steps for failed TCP handshakes.</summary>
        internal static string HandshakeSolution()
        {
            return "اگر ثبت از راه دیگری انجام شده، اقدامی لازم نیست. در غیر این صورت آخرین نسخهٔ " + Product + " را نصب کنید؛ برنامهٔ امنیتی یا پراکسی‌ای که ترافیک را بازرسی می‌کند هم می‌تواند این دست‌دهی را بشکند. اگر باقی ماند، بسته گزارش را برای پشتیبانی بفرستید.";
        }

        /// <summary>
        /// The finding for a change of this computer's address; null when the log shows none.
        /// </summary>
        internal static string AddressChangeFinding(RegistrationScan scan)
        {
            if (!scan.AddressChanged.HasValue) return null;
            return "نشانی شبکهٔ این رایانه " + Stamp(scan.AddressChanged) + " از " + (scan.AddressFrom ?? "؟") + " به " + (scan.AddressTo ?? "؟")
                + " تغییر کرد (کارت یا شبکه عوض شد). پیش از آن " + FreshRepairPlanner.Persian(scan.FailuresBeforeChange) + " و پس از آن "
                + FreshRepairPlanner.Persian(scan.FailuresAfterChange) + " خطای ارتباط با سرور شناسه ثبت شد.";
        }

        /// <summary>Text when the update server offers a version older than the running one; null otherwise.</summary>
        internal static string UpdateServerFinding(RegistrationScan scan)
        {
            Version offered = ParseVersion(scan.OfferedVersion);
            Version running = ParseVersion(scan.RunningVersion);
            if (offered == null || running == null || offered >= running) return null;
            return "سرور به‌روزرسانی نسخهٔ " + scan.OfferedVersion + " را آخرین نسخه اعلام می‌کند، ولی نسخهٔ در حال اجرای این رایانه " + scan.RunningVersion
                + " و جدیدتر است؛ پیشنهاد به‌روزرسانی این سرور می‌تواند نسخهٔ قدیمی‌تر نصب کند.";
        }

        /// <summary>The ask to update first, when the installed version is below the minimum.</summary>
        private static string UpdateFirst(Version installed)
        {
            return installed != null && installed < DiagnosticEngine.MinimumMilelixDeskVersion
                ? "نسخهٔ نصب‌شدهٔ " + Product + " (" + installed + ") از کمینهٔ لازم (" + DiagnosticEngine.MinimumMilelixDeskVersionText
                    + ") قدیمی‌تر است؛ ابتدا آخرین نسخه را نصب و بررسی را دوباره اجرا کنید. "
                : "";
        }

        /// <summary>The value of key=value in a line, or null.</summary>
        internal static string Value(string line, string key)
        {
            Match match = Regex.Match(line, @"(?<![\w-])" + key + @"=([^\s,;]+)", RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>"1.2.3" or "1.2.3-beta" as a Version of four parts, as the engine reads the
        /// installed one, or null.</summary>
        internal static Version ParseVersion(string text)
        {
            Version version;
            return DiagnosticEngine.TryParseMilelixVersion(text, out version) ? version : null;
        }

        /// <summary>A time as rows and technical entries show it; "-" for none.</summary>
        internal static string Stamp(DateTime? time)
        {
            if (!time.HasValue || time.Value == DateTime.MinValue) return "-";
            return time.Value.ToString(time.Value.Date == DateTime.Today ? "HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The host of "host:port", or the text as it is.</summary>
        private static string Host(string server)
        {
            string host;
            int port;
            return ConnectionPathSummary.TrySplit(server, out host, out port) ? host : server;
        }
    }

    /// <summary>The row for UDP registrations whose replies do not come back.</summary>
    internal static class MilelixReplyLoss
    {
        /// <summary>The finding for unanswered UDP registrations.</summary>
        internal static string Finding(RegistrationScan scan)
        {
            DateTime lastReply = scan.UdpReplies.Count == 0 ? DateTime.MinValue : scan.UdpReplies.Values.Max();
            return "درخواست ثبت از راه UDP فرستاده شد، ولی " + FreshRepairPlanner.Persian(scan.UnansweredUdp) + " بار پیاپی پاسخی از سرور شناسه نرسید"
                + (lastReply == DateTime.MinValue ? "" : "؛ آخرین پاسخ UDP " + RegistrationLog.Stamp(lastReply) + " رسیده بود")
                + (scan.RegisteredNow ? "؛ ثبت از راه TCP انجام شده است." : "؛ این رایانه الان در سرور ثبت نیست.");
        }

        /// <summary>The steps for UDP replies that do not come back.</summary>
        internal static string Steps()
        {
            return "فایروال یا آنتی‌ویروس این رایانه، یا مودم و شبکه، بسته‌های UDP برگشتی را حذف می‌کند. فایروال برنامه‌های امنیتی را یک بار خاموش کنید و با اینترنت دیگری (مثلاً اینترنت گوشی) آزمایش کنید؛ "
                + "اگر با آن درست شد، شبکهٔ فعلی باید پاسخ UDP سرورهای درسان را راه دهد.";
        }
    }
}
