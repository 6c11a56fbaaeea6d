/*
 * Runs the separate live checks of the diagnostic engine and turns each result into report rows.
 * Add writes a user-facing row with a level, a stage title, a finding and steps. AddTechnical
 * writes detail for support. Most checks return at once when overrideLogFolder is non-blank,
 * because they measure this computer rather than the logs being read. Each check catches its own
 * exceptions and records them through AddTechnical, so one failing check never stops the others.
 * The checks share the run object (RunFolder, StartedAt, Results, EndpointProbes, Registration),
 * and resultsLock guards reads of run.Results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Probes every server endpoint and collects local filter facts. A located block gives one
        /// combined row; otherwise rows come per failing server, then per server with only some
        /// ports failing, then a summary, then a reply row.
        /// </summary>
        private void TestServerReach()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            Report(46, "در حال آزمایش دسترسی به همهٔ سرورهای شناسه و رلهٔ درسان...", null);
            ReachSnapshot snap;
            try
            {
                // Every later step reads snap, so a failed snapshot ends the whole check with only
                // a technical note.
                snap = NativeServerReach.Snapshot(true, delegate(string t) { AddTechnical("دسترسی سرورها", t); });
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی دسترسی سرورها کامل نشد", ex.GetBaseException().Message);
                return;
            }
            // local stays null when collection fails, and the check goes on with the probe results
            // alone.
            LocalFilterFacts local = null;
            try
            {
                local = NativeLocalFilter.Collect(delegate(string t) { AddTechnical("فیلتر روی این رایانه", t); });
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی فیلترهای این رایانه کامل نشد", ex.GetBaseException().Message);
            }
            // Without local facts, Classify gets null for both the HTTPS facts and the filter
            // facts.
            ReachBlock block = local == null
                ? MilelixLocalFilter.Classify(snap.Probes, null, null)
                : MilelixLocalFilter.Classify(snap.Probes, local.Https, local);
            try
            {
                // The local filter evidence is appended only when it was collected.
                // UTF8Encoding(false) writes the text without a byte-order mark. A write failure
                // is only logged and does not stop the rows below.
                string evidence = NativeServerReach.EvidenceText(snap);
                if (local != null) evidence += MilelixLocalFilter.EvidenceText(local, snap.Routes, block, snap.Probes);
                File.WriteAllText(Path.Combine(run.RunFolder, ReachEvidenceFile), evidence, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                AddTechnical("فایل server-reach.txt نوشته نشد", ex.Message);
            }
            if (local != null && local.Suspects.Count > 0)
                AddTechnical("نرم‌افزارهای فیلترکننده روی این رایانه", string.Join("؛ ", local.Suspects.ToArray()));
            AddTechnical("محل مسدودی سرورهای درسان", block.ToString());
            // reached is counted before the empty check. With no probes the count is 0, and the
            // method still returns before any user row, leaving only the technical lines.
            int reached = snap.Probes.Count(p => p.Ok);
            if (snap.Probes.Count == 0) return;
            // A block located by Classify takes the place of every per-server row below and ends
            // the check.
            if (block != ReachBlock.None)
            {
                Add(MilelixLocalFilter.Level(block), "دسترسی به سرورهای درسان‌دسک", MilelixLocalFilter.Finding(block, local, snap.Probes),
                    MilelixLocalFilter.Steps(block, local) + " (جزئیات برای پشتیبانی: فایل server-reach.txt در بستهٔ گزارش.)", 57);
                return;
            }
            // When every probe failed, one Error row names the total and at most the first four
            // endpoints with their errors. With 13 failing probes, the text says 13 and lists four
            // of them.
            if (reached == 0)
            {
                Add(DiagnosticLevel.Error, "دسترسی به سرورهای درسان‌دسک",
                    "هیچ‌یک از " + snap.Probes.Count + " مقصد سرورهای درسان (شناسه و رله) از این رایانه وصل نشد: "
                    + string.Join("؛ ", snap.Probes.Take(4).Select(p => p.Endpoint.Text + " خطای " + p.Error).ToArray()) + ".",
                    "اینترنت این رایانه را بررسی کنید؛ اگر اینترنت هست، فایروال، آنتی‌ویروس یا VPN دسترسی به سرورهای درسان "
                    + "(203.0.113.1، 203.0.113.2، 203.0.113.3، 203.0.113.4، 203.0.113.5، 203.0.113.6، 203.0.113.7، 203.0.113.8، "
                    + "203.0.113.9، 203.0.113.10، 203.0.113.11، 203.0.113.12 و 203.0.113.13) را بسته است. یک بار با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید.",
                    57);
                return;
            }
            // The candidate set joins fully failing IPs with IPs where only some ports failed.
            // Distinct keeps an address that appears in both lists from being counted twice.
            List<string> moved = MilelixServerReach.MovedAddresses(snap.Probes,
                snap.Failing.Select(f => f.Ip).Concat(MilelixServerReach.PortOnlyFailures(snap.Probes).Select(p => p.Ip)).Distinct().ToList(),
                snap.ConfigRead);
            foreach (ReachFacts facts in snap.Failing)
            {
                ReachVerdict verdict = MilelixServerReach.Decide(facts);
                AddTechnical("محل مسدودی " + facts.Ip, verdict.Place + " — " + verdict.Where);
                // An address judged moved gets an Info row with no action instead of a warning.
                if (moved.Contains(facts.Ip))
                {
                    Add(DiagnosticLevel.Info, MilelixServerReach.MovedStage(facts.Ip), MilelixServerReach.MovedFinding(facts.Ip), "اقدامی لازم نیست.", 57);
                }
                else
                {
                    // A known-filtered address still gets the full steps when the verdict places
                    // the block on this computer.
                    bool knownFiltered = MilelixServers.IsKnownFiltered(facts.Ip) && verdict.Place != BlockPlace.ThisPc;
                    // Level is Info when the server side is at fault or the address is known to be
                    // filtered, and Warning otherwise.
                    Add(verdict.Place == BlockPlace.Server || knownFiltered ? DiagnosticLevel.Info : DiagnosticLevel.Warning,
                        MilelixServerReach.Stage(facts.Ip),
                        MilelixServerReach.Finding(facts, verdict) + (knownFiltered ? " این نشانی روی بعضی اینترنت‌ها (مثل همراه اول) از بیرون فیلتر است؛ درسان‌دسک از سرورهای دیگر درسان استفاده می‌کند." : ""),
                        (knownFiltered ? "روی این رایانه کاری لازم نیست. " : verdict.Steps + " ")
                        + "جزئیات کامل (ردیابی مسیر، مسیرها، فایروال، VPN و آنتی‌ویروس) در فایل server-reach.txt بستهٔ پشتیبانی است.",
                        57);
                }
            }
            // Moved addresses are left out here as well, and grouping by IP gives one row per
            // server, however many of its ports failed.
            List<ReachProbe> portOnly = MilelixServerReach.PortOnlyFailures(snap.Probes).Where(p => !moved.Contains(p.Ip)).ToList();
            foreach (IGrouping<string, ReachProbe> group in portOnly.GroupBy(p => p.Ip))
            {
                // The NAT-port sentence is added only when some failing endpoint in the group has
                // AuxOf greater than zero.
                Add(DiagnosticLevel.Warning, MilelixServerReach.Stage(group.Key),
                    "در " + group.Key + " بعضی پورت‌ها وصل می‌شوند و این‌ها نه: " + MilelixServerReach.ProbeText(group)
                    + "؛ یعنی فایروال (روی این رایانه یا در شبکه) پورت را بسته است، نه کل سرور."
                    + (group.Any(p => p.Endpoint.AuxOf > 0) ? " درگاه «آزمون NAT» (یکی کمتر از درگاه شناسه) برای تشخیص نوع اینترنت و نمایش آنلاین بودن دستگاه‌ها لازم است؛ بسته بودنش اتصال مستقیم را کند یا ناموفق می‌کند." : ""),
                    "در فایروال یا آنتی‌ویروس این رایانه و در فایروال شبکهٔ محل، " + MilelixServers.OpenRule + " را باز کنید.",
                    57);
            }
            ReplyVerdict replies = snap.Replies;
            // All is true on an empty Failing list. So with no failures and no port-only rows the
            // summary appears, and it also appears when every failure was a moved address. A
            // TcpLost reply verdict turns the summary from Ok into Info.
            if (snap.Failing.All(f => moved.Contains(f.Ip)) && portOnly.Count == 0)
            {
                if (replies == ReplyVerdict.TcpLost)
                    Add(DiagnosticLevel.Info, "دسترسی به سرورهای درسان‌دسک",
                        "اتصال TCP به همهٔ " + reached + " مقصد سرورهای درسان (شناسه و رله) برقرار شد، ولی پاسخ سرورها به این رایانه نمی‌رسد (ردیف «پاسخ سرورهای شناسهٔ درسان»).",
                        "قدم‌ها در ردیف «پاسخ سرورهای شناسهٔ درسان» آمده است.", 57);
                else
                    Add(DiagnosticLevel.Ok, "دسترسی به سرورهای درسان‌دسک",
                        "همهٔ " + reached + " مقصد سرورهای درسان (شناسه و رله) وصل شد.",
                        "دسترسی TCP این رایانه به سرورهای درسان باز است.", 57);
            }
            // The reply row is added apart from the TCP rows above. The pointer to
            // server-reach.txt is added only when the verdict is not Ok.
            if (replies != ReplyVerdict.None)
                Add(MilelixReplyProbe.Level(replies), "پاسخ سرورهای شناسهٔ درسان", MilelixReplyProbe.Finding(replies, snap.Exchanges),
                    MilelixReplyProbe.Steps(replies) + (replies == ReplyVerdict.Ok ? "" : " (جزئیات برای پشتیبانی: فایل server-reach.txt در بستهٔ گزارش.)"), 57);
        }

        /// <summary>
        /// Reads recent log lines, works out per-peer connection facts and reports peer versions.
        /// Unlike most checks, this one also runs on an override folder.
        /// </summary>
        private void TestPeerVersions()
        {
            string folder = ResolveLogFolder();
            List<string> lines;
            try
            {
                // With an override folder, files outside that folder are dropped. Without one,
                // every file that AllLogFiles returns is kept.
                IEnumerable<FileInfo> files = AllLogFiles(folder)
                    .Where(f => string.IsNullOrWhiteSpace(overrideLogFolder) || MilelixDataFiles.Inside(f.FullName, folder));
                // The start of the reading window is run.StartedAt minus
                // MilelixPeerVersions.Window. The third argument is 8 × 1024 × 1024 = 8,388,608.
                lines = MilelixWrongCard.ReadLines(files, run.StartedAt - MilelixPeerVersions.Window, 8 * 1024 * 1024);
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی نسخهٔ دستگاه‌های مقصد کامل نشد", ex.Message);
                return;
            }
            List<PeerRecord> peers = MilelixPeerVersions.Analyze(lines, run.StartedAt);
            // Technical lines are written only for peers with attempts, a known version or the
            // LanOld flag. A missing last result or version shows as "-".
            foreach (PeerRecord peer in peers.Where(x => x.Attempts > 0 || x.Version != null || x.LanOld))
                AddTechnical("دستگاه مقصد " + peer.Id, "attempts=" + peer.Attempts + "; failures=" + peer.Failures
                    + "; old_host=" + peer.OldHost + "; relay_fail=" + peer.RelayFail + "; last=" + (peer.LastResult ?? "-")
                    + "; version=" + (peer.Version ?? "-") + "; lanOld=" + peer.LanOld);
            // finding.Warning sets the level, and finding.Old picks the steps: only the remote
            // side must update, or both sides should.
            foreach (PeerFinding finding in MilelixPeerVersions.Findings(peers))
                Add(finding.Warning ? DiagnosticLevel.Warning : DiagnosticLevel.Info, "نسخهٔ دستگاه مقصد " + finding.Id, finding.Text,
                    finding.Old
                        ? "مشکل از این رایانه نیست؛ دستگاه مقصد باید درسان‌دسک را از dorsandesk.example به آخرین نسخه به‌روز کند."
                        : "هر دو طرف آخرین نسخهٔ درسان‌دسک را نصب کنند؛ اگر باقی ماند، گزارش هر دو دستگاه را برای پشتیبانی بفرستید.",
                    66);
        }

        /// <summary>
        /// Gathers installed copies through NativeOldCopyOps, plans them and reports one row at
        /// most. A detected conflict gives a Warning row; copies listed in Idle give an Info row.
        /// </summary>
        private void TestOldCopies()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                NativeOldCopyOps ops = new NativeOldCopyOps(
                    delegate(string t) { AddTechnical("نسخه‌های درسان‌دسک", SafePath(t)); });
                CopyPlan copies = MilelixOldCopies.Plan(ops.Gather());
                // A non-null result from Detect is used as the finding text itself.
                string both = MilelixOldCopies.Detect(copies);
                if (both != null)
                    Add(DiagnosticLevel.Warning, "دو نسخهٔ درسان‌دسک روی یک رایانه", both,
                        "ابزار یکپارچه (دکمهٔ «اجرا») نسخهٔ قدیمی را خاموش می‌کند، سرویس و اجرای خودکارش را برمی‌دارد و اگر ممکن باشد بی‌صدا حذفش می‌کند؛ نسخهٔ جدید با همان شناسه و تنظیمات می‌ماند.", 12);
                else if (copies.Idle.Count > 0)
                    Add(DiagnosticLevel.Info, "دو نسخهٔ درسان‌دسک روی یک رایانه",
                        "فایل‌های یک درسان‌دسک قدیمی‌تر در " + string.Join("، ", copies.Idle.Select(delegate(CopyCandidate c) { return SafePath(c.Folder) + " (" + (c.Version ?? "") + ")"; }).ToArray()) + " مانده، ولی اجرا نمی‌شود.",
                        "اگر از آن استفاده نمی‌کنید، می‌توانید آن پوشه را حذف کنید؛ آن را اجرا نکنید، چون با همان شناسه به سرور وصل می‌شود.", 12);
            }
            catch (Exception ex) { AddTechnical("بررسی نسخهٔ دوم درسان‌دسک کامل نشد", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Detect returns the finding and sets the level through its out parameter. A null finding
        /// adds no row, and an Ok level gets the "no action" steps.
        /// </summary>
        private void TestEchoOption()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                DiagnosticLevel level;
                string finding = MilelixEchoOption.Detect(new NativeEchoOps(
                    delegate(string t) { AddTechnical("کاهش پژواک", SafePath(t)); }, "EchoOption"), out level);
                if (finding != null)
                    Add(level, "کاهش پژواک صدا", finding, level == DiagnosticLevel.Ok ? "اقدامی لازم نیست." :
                        "در تماس درسان‌دسک، دکمهٔ «کیفیت صدا» ← «کاهش پژواک صدا در تماس» (یا «تنظیمات ← عمومی») را می‌توانید روشن یا خاموش کنید؛ با هدفون خاموش بهتر است.", 14);
            }
            catch (Exception ex) { AddTechnical("بررسی کاهش پژواک کامل نشد", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Builds the steps text for an incomplete install. The sentence about the portable copy is
        /// added only when portableThere is true.
        /// </summary>
        internal static string BrokenInstallSolution(bool portableThere)
        {
            return "در همین ابزار «اجرا» را بزنید: آخرین نسخهٔ درسان‌دسک دوباره نصب می‌شود و اگر حذف عادی نسخهٔ نیمه‌کاره خطا بدهد، ثبت ناقص آن پس از پشتیبان‌گیری از رجیستری پاک می‌شود. اگر پس از «اجرا» این ردیف باز هم ماند: Settings ← Apps ← dorsandesk ← Uninstall را بزنید، بعد فایل نصب را از dorsandesk.example بگیرید و نصب کنید." + (portableThere ? " بعد از نصب، نسخهٔ قابل‌حمل را اجرا نکنید." : "");
        }

        /// <summary>
        /// An install counts as broken when it passes Eligible and FilesGone reports its files
        /// missing, with FolderHasApp as the folder test. No broken installs means no row.
        /// </summary>
        private void TestBrokenInstall()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                List<MilelixInstallationInfo> broken = FindInstalledApplications(null).Where(MilelixMsiRegistration.Eligible)
                    .Where(i => MilelixMsiRegistration.FilesGone(i, MilelixMsiRegistration.FolderHasApp)).ToList();
                if (broken.Count == 0) return;
                // The portable copy is looked for only at this one fixed path under
                // LocalApplicationData. File.Exists returns false instead of throwing on a bad or
                // inaccessible path.
                string portable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorsandesk", "dorsandesk.exe");
                bool portableThere = File.Exists(portable);
                AddTechnical("نصب ناقص", string.Join("; ", broken.Select(i => i.DisplayText + " code=" + i.ProductCode + " location=" + SafePath(i.InstallLocation)).ToArray()) + "; portable=" + portableThere);
                // The finding names every broken entry. The extra clause about the portable folder
                // appears only when that executable exists.
                Add(DiagnosticLevel.Warning, BrokenInstallStage,
                    "ویندوز «" + string.Join("»، «", broken.Select(i => i.DisplayText).ToArray()) + "» را نصب‌شده می‌شناسد، ولی فایل برنامه در پوشهٔ نصب نیست؛ نصب نیمه‌کاره مانده است" + (portableThere ? " و برنامه از نسخهٔ قابل‌حمل در " + SafePath(Path.GetDirectoryName(portable)) + " اجرا می‌شود (بدون سرویس، پس تنظیمات ذخیره نمی‌شود)." : "."),
                    BrokenInstallSolution(portableThere), 12);
            }
            catch (Exception ex) { AddTechnical("بررسی نصب ناقص کامل نشد", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Checks whether the card address behind the ID was set by hand or belongs to a virtual
        /// machine. It then compares the stored ID with the card-based ID.
        /// </summary>
        private void TestCloneMac()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                NativeCloneMacOps ops = new NativeCloneMacOps(
                    delegate(string t) { AddTechnical("شناسه و کارت شبکه", t); });
                CloneMacState assessed = MilelixCloneMac.Assess(ops);
                // When Assess says the check does not apply, the stored-ID comparison below is
                // skipped as well.
                if (!assessed.Applies) return;
                // A manual address override takes precedence, so the virtual-machine row is shown
                // only when there is no override.
                if (assessed.Override != null)
                    Add(DiagnosticLevel.Warning, "آدرس دستی کارت شبکه (شناسهٔ تکراری در ویندوز کلون‌شده)",
                        "آدرس کارت شبکهٔ «" + assessed.Card.Name + "» (" + assessed.Card.MacText + ") دستی تنظیم شده است و شناسهٔ درسان‌دسک (" + assessed.Id + ") از همین آدرس ساخته می‌شود. اگر ویندوز این رایانه از روی رایانهٔ دیگری کلون شده، همهٔ کلون‌ها همین آدرس و همین شناسه را دارند و حذف و نصب دوباره شناسه را عوض نمی‌کند.",
                        "اگر شناسهٔ این رایانه با رایانهٔ دیگری یکی است، «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» را بزنید: ابزار آدرس دستی را (با پشتیبان) برمی‌دارد تا کارت به آدرس یکتای کارخانه‌اش برگردد و بعد شناسهٔ تازه ساخته می‌شود. روی یکی از کلون‌ها که شناسه‌اش باید بماند این کار را نکنید.", 12);
                else if (assessed.VmModel != null)
                    Add(DiagnosticLevel.Info, "رایانهٔ مجازی و شناسهٔ درسان‌دسک",
                        "این رایانه مجازی است (" + assessed.VmModel + ") و شناسهٔ درسان‌دسک (" + assessed.Id + ") از آدرس کارت شبکهٔ مجازی (" + assessed.Card.MacText + ") ساخته می‌شود.",
                        "اگر این رایانهٔ مجازی از روی دیگری کپی شده و شناسه‌اش تکراری است، رایانه را خاموش کنید و در تنظیمات نرم‌افزار مجازی‌سازی (VMware، Hyper-V، VirtualBox، Proxmox) برای کارت شبکه آدرس MAC تازه بسازید؛ بعد «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» را بزنید.", 12);
                string stored = MilelixStoredId.Read(delegate(string t) { AddTechnical("شناسه و کارت شبکه", t); });
                List<MacCard> cards = null;
                // A failure to list cards is swallowed, and CloneHint then receives null for
                // cards.
                try { cards = ops.Cards(); } catch (Exception) { }
                AddTechnical("شناسه و کارت شبکه", "Stored ID=" + (stored ?? "-") + "; card ID=" + (assessed.Id ?? "-"));
                DiagnosticResultText hint = MilelixIdReset.CloneHint(stored, assessed, cards);
                // The hint row is independent of the override and virtual-machine rows, so both
                // can appear.
                if (hint != null)
                    Add(DiagnosticLevel.Info, "شناسهٔ ذخیره‌شده و کارت شبکه", hint.Finding, hint.Solution, 12);
            }
            catch (Exception ex) { AddTechnical("بررسی آدرس کارت شبکه کامل نشد", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Normalizes the name: null becomes "", then it is trimmed, lowercased with the invariant
        /// culture and stripped of a trailing ".exe". An entry matches on equality, on equality
        /// once spaces are removed, or as a prefix. If the list held "media player", then "Media
        /// Player.exe" matches directly, "MediaPlayer" matches with spaces removed, and "media
        /// player helper" matches as a prefix.
        /// </summary>
        internal static bool IsProtectedPlayer(string processName)
        {
            string n = (processName ?? "").Trim().ToLowerInvariant();
            if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
            // Names that are empty after normalization return false before any comparison.
            if (n.Length == 0) return false;
            return ProtectedPlayers.Any(p => n == p || n.Replace(" ", "") == p.Replace(" ", "") || n.StartsWith(p, StringComparison.Ordinal));
        }

        private void TestProtectedPlayers()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                List<string> open = new List<string>();
                // Reading ProcessName can throw for a process that has already exited, so each
                // process is tried on its own and its errors are ignored. finally disposes every
                // Process handle, including skipped ones.
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (!IsProtectedPlayer(p.ProcessName)) continue;
                        // Duplicates are removed by the exact ProcessName, so several instances of
                        // one player appear once in the row.
                        if (!open.Contains(p.ProcessName)) open.Add(p.ProcessName);
                    }
                    catch (Exception) { }
                    finally { p.Dispose(); }
                }
                if (open.Count == 0) return;
                // One Info row lists all open players. None open means no row.
                Add(DiagnosticLevel.Info, ProtectedPlayerStage,
                    "برنامهٔ «" + string.Join("»، «", open.ToArray()) + "» روی این رایانه باز است. این پخش‌کننده‌ها برای "
                    + "جلوگیری از کپی، تصویر ویدیو را عمداً از هر برنامهٔ ضبط یا کنترل از راه دور پنهان می‌کنند؛ در "
                    + "درسان‌دسک (و AnyDesk، RustDesk و همراه‌دسک) آن قسمت سیاه دیده می‌شود.",
                    "این کار خود آن پخش‌کننده است و با تنظیمات یا خرید اشتراک درسان‌دسک برطرف نمی‌شود؛ ویدیو را روی "
                    + "خود همان رایانه تماشا کنید. بقیهٔ صفحه و صدا عادی منتقل می‌شوند.", 66);
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی پخش‌کنندهٔ محافظت‌شده کامل نشد", ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Detects incoming-connection limits through NativeIncomingOps and hands the result to
        /// AddIncomingRows.
        /// </summary>
        private void TestIncomingLimits()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;
            try
            {
                MilelixIncomingLimits.Detection d = MilelixIncomingLimits.Detect(new NativeIncomingOps(
                    delegate(string t) { AddTechnical("محدودیت اتصال ورودی", SafePath(t)); }));
                AddIncomingRows(d);
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی محدودیت‌های اتصال ورودی کامل نشد", ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// A null detection adds nothing. A detection without From adds only its error, if there is
        /// one. An empty Limits list gives a single Ok row. Otherwise there is one row per limit
        /// under IncomingRowPrefix, then a closing Info row built from the count, with no steps.
        /// </summary>
        private void AddIncomingRows(MilelixIncomingLimits.Detection d)
        {
            if (d == null) return;
            if (d.From == null)
            {
                if (d.Error != null) AddTechnical("محدودیت اتصال ورودی", d.Error);
                return;
            }
            if (d.Limits.Count == 0)
            {
                Add(DiagnosticLevel.Ok, "محدودیت‌های اتصال ورودی",
                    "هیچ تنظیمی اتصال دیگران به این رایانه را محدود نکرده است (فهرست IP مجاز، روش پذیرفتن، رمزها، دسترسی‌ها و سرویس در حالت پیش‌فرض هستند).",
                    "اقدامی لازم نیست.", 14);
                return;
            }
            foreach (IncomingLimit lim in d.Limits)
                Add(lim.Level, IncomingRowPrefix + lim.Title, lim.Finding, MilelixIncomingLimits.RowSolution(lim, d.Ui), 14);
            Add(DiagnosticLevel.Info, "محدودیت‌های اتصال ورودی",
                MilelixIncomingLimits.AllTogether(d.Ui, d.Limits.Count), null, 14);
        }

        private void ApplyUdpLogEvidence()
        {
            if (run.Registration == null) return;
            int applied = MilelixScanFacts.ApplyUdpEvidence(
                run.EndpointProbes, run.Registration, DateTime.Now, TimeSpan.FromHours(24));
            AddTechnical("پاسخ UDP سرورها در لاگ برنامه", "Servers=" + string.Join(",", run.Registration.UdpReplies.Keys.ToArray())
                + "; ProbesUpdated=" + applied);
            // When no probe was updated, the UDP summary is left as it stands.
            if (applied == 0) return;
            DiagnosticResult r;
            // The search is by title, so only the first row with that exact title is changed.
            lock (resultsLock) r = run.Results.FirstOrDefault(x => x.Title == "جمع‌بندی پاسخ UDP");
            string summary = MilelixScanFacts.UdpSummary(run.EndpointProbes);
            // The summary text is always replaced. The level is raised to Ok only when no UDP
            // probe is still Indeterminate; otherwise the earlier level stays.
            if (r != null)
            {
                r.Finding = summary;
                if (run.EndpointProbes.All(p => p.Endpoint.Protocol != EndpointProtocol.Udp
                    || p.ConnectionState != EndpointConnectionState.Indeterminate))
                    r.Level = DiagnosticLevel.Ok;
            }
            else Add(DiagnosticLevel.Ok, "جمع‌بندی پاسخ UDP", summary, "پاسخ‌های UDP سرور شناسه در لاگ خود برنامه ثبت شده است.", 58);
        }
    }
}
