/*
 * Collects the client's recent log files, copies them into the run's support folder, and scans
 * their text for known problems. TestLogs first captures a snapshot of every log's size and times,
 * so reads and copies stop at those snapshot offsets even if the client keeps writing. It then
 * keeps the files in the date window, selects and caps them, and asks BuildLogWorkItems for the
 * byte range of each file. In fresh mode that range is only what was written after
 * freshLogBaseline; otherwise it is the whole file. ReadTailFromRange feeds the tail of each range
 * into one combined text for pattern analysis, and CopySharedFileRange copies the ranges within
 * size limits. Results go to the shared run object and the Add/AddTechnical findings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Every early exit reports one finding and returns, so later stages never run on an empty
        /// folder, an empty window or a range with no new bytes.
        /// </summary>
        private void TestLogs()
        {
            Report(61, run.FreshLogScan
                ? "در حال تحلیل رخدادهای ثبت‌شده پس از پاک‌سازی..."
                : "در حال گردآوری و تحلیل لاگ‌های " + logLookbackDays + " روز اخیر...");
            string logFolder = ResolveLogFolder();
            AddTechnical("مسیر مورد انتظار لاگ", SafePath(logFolder));
            // The snapshot is taken before the files are listed; a file absent from it is dropped
            // later by BuildLogWorkItems, and its recorded lengths become the end offsets for
            // reading and copying.
            LogScanBaseline analysisSnapshot = CaptureLogBaseline(logFolder);
            run.CompletionLogBaseline = analysisSnapshot;
            AddTechnical("زمان تثبیت انتهای لاگ برای این بررسی", analysisSnapshot.CapturedAt.ToString("o"));
            // The snapshot and its timestamp are recorded even when the folder does not exist.
            if (!Directory.Exists(logFolder))
            {
                Add(DiagnosticLevel.Warning, "پوشه لاگ نیوان", "پوشه لاگ نیوان برای حساب فعلی ویندوز پیدا نشد.", "نیوان را با همین حساب ویندوز باز کنید، مشکل را دوباره ایجاد کنید و بررسی را تکرار کنید. ممکن است نسخه نصب‌شده لاگ را در مسیر دیگری ذخیره کند.", 65);
                return;
            }

            try
            {
                // With an override folder set, only files that MilelixDataFiles.Inside places
                // under logFolder are kept; sorting newest first makes allLogs[0] the most recent
                // file.
                FileInfo[] allLogs = AllLogFiles(logFolder)
                    .Where(file => string.IsNullOrWhiteSpace(overrideLogFolder) || MilelixDataFiles.Inside(file.FullName, logFolder))
                    .OrderByDescending(file => file.LastWriteTime).ToArray();
                if (allLogs.Length == 0)
                {
                    Add(DiagnosticLevel.Warning, "فایل لاگ نیوان", "پوشه لاگ وجود دارد، اما فایلی داخل آن پیدا نشد.", "نیوان را اجرا کنید، مشکل را دوباره ایجاد کنید و سپس بررسی را تکرار کنید.", 65);
                    return;
                }
                // The upper bound has a 10-minute grace: with a window end of 14:00, a file last
                // written at 14:07 is in range and one written at 14:11 is not.
                FileInfo[] eligibleLogs = allLogs.Where(file => file.LastWriteTime >= run.LogWindowStart && file.LastWriteTime <= run.LogWindowEnd.AddMinutes(10)).ToArray();
                run.LogFilesInWindow = eligibleLogs.Length;
                AddTechnical("تعداد کل فایل‌های پوشه لاگ", allLogs.Length);
                AddTechnical("تعداد فایل‌های داخل بازه", eligibleLogs.Length);
                if (eligibleLogs.Length == 0)
                {
                    // Only reached when no file is in the window; the newest file overall is shown
                    // so the user sees how stale the logs are.
                    FileInfo newestOutsideWindow = allLogs[0];
                    AddTechnical("جدیدترین فایل خارج از بازه", newestOutsideWindow.Name + "; Modified=" + newestOutsideWindow.LastWriteTime.ToString("o"));
                    Add(DiagnosticLevel.Warning, "لاگ در بازه انتخاب‌شده", "در بازه " + logLookbackDays + " روز اخیر فایل لاگی پیدا نشد. جدیدترین فایل موجود مربوط به " + newestOutsideWindow.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + " است.", "نیوان را باز کنید، مشکل را دوباره ایجاد کنید و بعد در همین ابزار «اجرا» را دوباره بزنید.", 65);
                    return;
                }
                // Fresh mode offers only in-window files; full mode offers every file, flagging
                // which ones are in the window.
                List<LogCandidate> eligibleCandidates = (run.FreshLogScan ? eligibleLogs : allLogs)
                    .Select(file => Candidate(logFolder, file, eligibleLogs.Contains(file), !run.FreshLogScan)).ToList();
                int rotationDuplicates;
                // No count limit is applied here; the 30-file cap comes later, and
                // rotationDuplicates receives the number of candidates the selection reports as
                // duplicates.
                List<LogCandidate> selected = MilelixLogSelection.Select(eligibleCandidates, run.FreshLogScan, int.MaxValue, out rotationDuplicates);
                List<LogWorkItem> workItems = BuildLogWorkItems(selected.Select(candidate => candidate.File), analysisSnapshot);
                // In full mode this is the in-window count even if some files later yield no work
                // item.
                run.LogFilesWithNewContent = run.FreshLogScan ? workItems.Count : eligibleLogs.Length;
                AddTechnical("تعداد فایل‌های دارای محتوای جدید", run.LogFilesWithNewContent);
                if (rotationDuplicates > 0) AddTechnical("لاگ‌های تکراری بررسی کدک (hwcodec) کنار گذاشته شد", rotationDuplicates);
                if (run.FreshLogScan && workItems.Count == 0)
                {
                    Add(DiagnosticLevel.Info, "پاک‌سازی خطاهای قبلی", "نتایج و رخدادهای قبل از " + run.FreshLogBaselineAt.Value.ToString("yyyy-MM-dd HH:mm:ss") + " کنار گذاشته شدند و پس از آن محتوای جدیدی در لاگ ثبت نشده است.", "فایل‌های اصلی حذف نشده‌اند. اگر هنوز مشکلی وجود دارد، آن را یک‌بار در نیوان تکرار کنید و دوباره «اجرا» را بزنید.", 69);
                    return;
                }
                // Full mode can still end with no work items, for example when every selected file
                // is empty or missing from the snapshot; that case returns without a finding.
                if (workItems.Count == 0) return;
                FileInfo newest = workItems.Select(w => w.File).OrderByDescending(f => f.LastWriteTime).First();
                AddTechnical("آخرین لاگ", SafePath(newest.FullName) + "; Size=" + newest.Length + "; Modified=" + newest.LastWriteTime.ToString("o"));

                string captureFolder = Path.Combine(run.RunFolder, "logs");
                Directory.CreateDirectory(captureFolder);
                int copied = 0;
                int analyzed = 0;
                long copiedBytes = 0;
                long analyzedChars = 0;
                StringBuilder analyzedText = new StringBuilder();
                Dictionary<LogCandidate, LogWorkItem> analysisWork = new Dictionary<LogCandidate, LogWorkItem>();
                List<LogCandidate> processCandidates = new List<LogCandidate>();
                foreach (LogWorkItem w in workItems)
                {
                    // FileInfo instances are compared by reference; work items are built from the
                    // selected candidates' File objects, so a match is expected and the OtherUser
                    // fallback only covers a miss.
                    LogCandidate item = selected.FirstOrDefault(s => s.File == w.File) ?? new LogCandidate { File = w.File, Name = w.File.FullName, Kind = LogKind.OtherUser, Length = w.File.Length };
                    // A candidate already mapped is skipped, so each one is analyzed and copied at
                    // most once.
                    if (!analysisWork.ContainsKey(item))
                    {
                        analysisWork.Add(item, w);
                        processCandidates.Add(item);
                    }
                }
                int preparedBudget;
                // preparedBudget is compared with 30 further down to tell the user that only the
                // newest 30 files were processed.
                List<LogCandidate> prepared = MilelixLogSelection.Cap(processCandidates, 30, out preparedBudget);
                // This count is only written into the processing summary.
                int compactSideCountInFullBudget = prepared.Count(MilelixLogSelection.IsSideFile);
                foreach (LogCandidate candidate in prepared)
                {
                    LogWorkItem work = analysisWork[candidate];
                    FileInfo log = work.File;
                    LogCandidate candidateMatch = selected.FirstOrDefault(c => c.File == log);
                    LogKind kind = candidateMatch == null ? LogKind.OtherUser : candidateMatch.Kind;
                    try
                    {
                        // The combined text is capped at 24 MiB (25,165,824) characters across all
                        // files. With 25,000,000 characters already gathered, 165,824 remain. Once
                        // the budget is spent readLimit is 0, and the file is not analyzed but can
                        // still be copied.
                        long analysisLimit = Math.Max(0L, 24L * 1024 * 1024 - analyzedChars);
                        int readLimit = (int)Math.Min(MilelixLogSelection.AnalysisBytes(kind, run.FreshLogScan), analysisLimit);
                        // Both modes read the tail ending at the snapshot end; fresh mode never
                        // reads below the new-content start, while full mode may read back to the
                        // beginning of the file.
                        string analysisText = readLimit <= 0 ? null : run.FreshLogScan
                            ? ReadTailFromRange(log.FullName, work.StartOffset, work.EndOffset, readLimit)
                            : ReadTailFromRange(log.FullName, 0, work.EndOffset, readLimit);
                        // Blank text adds nothing to the combined text and does not count as
                        // analyzed, but the file still gets a technical entry.
                        if (!string.IsNullOrWhiteSpace(analysisText))
                        {
                            analyzedText.AppendLine("--- " + log.Name + " ---");
                            analyzedText.AppendLine(analysisText);
                            analyzed++;
                            analyzedChars += analysisText.Length;
                        }
                        // Written for every prepared file, with AnalyzedChars 0 when nothing was
                        // read.
                        AddTechnical("لاگ بررسی‌شده", SafePath(log.FullName) + "; Kind=" + kind + "; Reason=" + (candidateMatch == null ? "-" : candidateMatch.Reason) + "; Size=" + log.Length + "; Modified=" + log.LastWriteTime.ToString("o") + "; AnalyzedChars=" + (analysisText == null ? 0 : analysisText.Length));
                    }
                    catch (Exception ex) { AddTechnical("خطای تحلیل لاگ " + SafePath(log.FullName), ex.Message); }

                    // Full mode sizes the copy by the file's current length, while the copy itself
                    // stops at the snapshot end offset.
                    long readableBytes = run.FreshLogScan ? work.AvailableBytes : log.Length;
                    // Each copy is limited to 20 MiB and the running total to 40 MiB. An oversize
                    // file is skipped without stopping the loop: at 35 MiB copied, a 6 MiB file is
                    // skipped but a later 4 MiB file is copied.
                    if (readableBytes <= 20 * 1024 * 1024 && copiedBytes + readableBytes <= 40L * 1024 * 1024)
                    {
                        try
                        {
                            // Fresh copies get an "-after-cleanup" suffix because they hold only
                            // part of the original file.
                            string name = run.FreshLogScan ? FreshLogOutputName(log.Name) : LogOutputName(logFolder, log);
                            CopySharedFileRange(log.FullName, Path.Combine(captureFolder, name), run.FreshLogScan ? work.StartOffset : 0L, work.EndOffset);
                            copied++;
                            // Bytes are counted only after a successful copy, so a failed copy
                            // does not use up the 40 MiB total.
                            copiedBytes += readableBytes;
                        }
                        catch (Exception ex) { AddTechnical("خطای کپی لاگ " + SafePath(log.FullName), ex.Message); }
                    }
                }
                run.LogFilesCopied = copied;
                run.LogFilesAnalyzed = analyzed;
                AddTechnical("خلاصه پردازش لاگ", "InWindow=" + eligibleLogs.Length + "; NewContentFiles=" + run.LogFilesWithNewContent + "; Analyzed=" + analyzed + "; Copied=" + copied + "; CopiedBytes=" + copiedBytes + "; FileLimit=" + 30 + "; OptionLogsOnTop=" + compactSideCountInFullBudget + "; FreshMode=" + run.FreshLogScan);

                if (copied > 0) Add(DiagnosticLevel.Ok, "آماده‌سازی لاگ‌ها", run.FreshLogScan ? "بخش جدید " + copied + " فایل که پس از پاک‌سازی ثبت شده بود، برای بسته پشتیبانی کپی شد." : copied + " فایل از " + eligibleLogs.Length + " فایل موجود در بازه " + logLookbackDays + " روز اخیر برای بسته پشتیبانی کپی شد.", "فایل‌های اصلی تغییری نکرده‌اند. پیش از ارسال بسته می‌توانید محتوای آن را بررسی کنید.", 69);
                else Add(DiagnosticLevel.Warning, "آماده‌سازی لاگ‌ها", "به دلیل قدیمی‌بودن، حجم زیاد یا محدودیت دسترسی، لاگ قابل‌کپی پیدا نشد.", "مشکل را دوباره ایجاد و بررسی را تکرار کنید. لاگ بسیار بزرگ را جداگانه برای پشتیبانی آماده کنید.", 69);
                if (preparedBudget > 30)
                {
                    Add(DiagnosticLevel.Info, "محدودیت تعداد لاگ‌ها", "در محدوده قابل‌تحلیل " + preparedBudget + " فایل وجود داشت؛ برای کنترل حجم و زمان، جدیدترین " + 30 + " فایل بررسی شد.", "اگر رخداد موردنظر در فایل‌های قدیمی‌تر است، بازه کوتاه‌تر و نزدیک به تاریخ رخداد انتخاب کنید یا فایل قدیمی را جداگانه برای پشتیبانی بفرستید.", 70);
                }
                // Fresh mode always reports success here; full mode warns when the newest
                // processed file was last written more than 24 hours ago.
                if (run.FreshLogScan) Add(DiagnosticLevel.Ok, "ثبت لاگ تازه", "پس از نقطه پاک‌سازی، در " + workItems.Count + " فایل محتوای جدید ثبت شد و فقط همان بخش تحلیل شد.", "خطاهای قدیمی در نتیجه جدید دخالت داده نشده‌اند.", 72);
                else if (newest.LastWriteTime < DateTime.Now.AddHours(-24)) Add(DiagnosticLevel.Warning, "تازگی لاگ", "بیش از ۲۴ ساعت از آخرین تغییر لاگ گذشته است و ممکن است مربوط به مشکل فعلی نباشد.", "نیوان را باز کنید، مشکل را دوباره ایجاد کنید و سپس " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 72);
                else Add(DiagnosticLevel.Ok, "تازگی لاگ", "آخرین لاگ در ۲۴ ساعت اخیر به‌روزرسانی شده است.", "تحلیل خودکار روی بخش پایانی فایل‌های داخل بازه انتخاب‌شده انجام شد.", 72);

                string combinedText = analyzedText.ToString();
                // Pattern checks need text; an empty result is only informational in fresh mode,
                // where no new content is a normal outcome.
                if (string.IsNullOrWhiteSpace(combinedText))
                {
                    Add(run.FreshLogScan ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "خواندن لاگ", run.FreshLogScan ? "پس از پاک‌سازی، متن جدید قابل‌تحلیلی در لاگ ثبت نشده است." : "فایل‌های داخل بازه خالی هستند یا متن آن‌ها قابل‌خواندن نبود.", "برنامه را دوباره اجرا کنید و پس از تکرار مشکل، بررسی را مجدداً انجام دهید.", 76);
                    return;
                }
                try
                {
                    // Each analyzer has its own try, so a failure in one is recorded as a
                    // technical entry and the others still run.
                    run.Registration = RegistrationLog.Parse(combinedText);
                    AddTechnical("ثبت در سرور شناسه (لاگ برنامه)", run.Registration.Technical());
                }
                catch (Exception ex) { AddTechnical("خطای بررسی ثبت شناسه", ex.Message); }
                int signals = FindLogSignals(combinedText);
                try { AnalyzeConnectionPath(combinedText); } catch (Exception ex) { AddTechnical("خطای بررسی مسیر اتصال", ex.Message); }
                // Both counts are case-insensitive and whole-word: "Error" and "FATAL" count,
                // "errors" does not. The second pattern counts both "warn" and "warning".
                int errorWords = Regex.Matches(combinedText, "(?im)\\b(error|fatal|panic)\\b").Count;
                int warningWords = Regex.Matches(combinedText, "(?im)\\bwarn(ing)?\\b").Count;
                AddTechnical("شمارش نشانه‌های لاگ‌های بازه", "KnownSignals=" + signals + "; ErrorWords=" + errorWords + "; WarningWords=" + warningWords + "; AnalyzedFiles=" + analyzed + "; CheckedCharacters=" + combinedText.Length);
                // The unknown-error warning appears only when no known signal matched and at least
                // one error word was found; with signals above zero neither message is added here.
                if (signals == 0 && errorWords > 0) Add(DiagnosticLevel.Warning, "خطای ناشناخته در لاگ", (run.FreshLogScan ? "در رخدادهای جدید پس از پاک‌سازی" : "در لاگ‌های بازه انتخاب‌شده") + " عبارت‌های خطا وجود دارد، اما با الگوهای شناخته‌شده این نسخه تطبیق کامل پیدا نکرد.", "بسته پشتیبانی را همراه شرح عملیات و زمان دقیق بروز مشکل ارسال کنید تا متن کامل لاگ بررسی شود.", 79);
                else if (signals == 0) Add(DiagnosticLevel.Info, "تحلیل لاگ", run.FreshLogScan ? "در رخدادهای جدید ثبت‌شده پس از پاک‌سازی، الگوی خطای شناخته‌شده‌ای پیدا نشد." : "در بخش‌های بررسی‌شده از لاگ‌های بازه انتخاب‌شده، الگوی خطای شناخته‌شده‌ای پیدا نشد.", "این نتیجه نبود قطعی خطا را ثابت نمی‌کند. اگر مشکل ادامه دارد، بسته گزارش را همراه توضیح مشکل ارسال کنید.", 79);
            }
            catch (Exception ex) { AddTechnical("خطای بررسی لاگ", ex.Message); Add(DiagnosticLevel.Warning, "بررسی لاگ‌ها", "خواندن یا کپی‌کردن بخشی از لاگ‌ها انجام نشد.", "نیوان را ببندید و بررسی را دوباره اجرا کنید. اگر مشکل باقی ماند، پوشه گزارش را برای پشتیبانی بفرستید.", 79); }
        }

        /// <summary>
        /// For each file, the snapshot length is the end offset. Without freshLogBaseline the range
        /// is the whole file; with it, the start is chosen by comparing the file with its entry in
        /// that baseline. The cutoff time is 2 seconds before the baseline capture, and only
        /// changes at or after it count as fresh.
        /// </summary>
        private List<LogWorkItem> BuildLogWorkItems(IEnumerable<FileInfo> eligibleLogs, LogScanBaseline analysisSnapshot)
        {
            List<LogWorkItem> items = new List<LogWorkItem>();
            DateTime minimumFreshContentAt = freshLogBaseline == null ? DateTime.MinValue : freshLogBaseline.CapturedAt.AddSeconds(-2);
            foreach (FileInfo log in eligibleLogs)
            {
                LogFileBaseline finalMeasurement;
                // A file missing from the snapshot cannot be given an end offset, so it is
                // skipped.
                if (!analysisSnapshot.Files.TryGetValue(log.FullName, out finalMeasurement)) continue;
                long start = 0;
                if (freshLogBaseline != null)
                {
                    LogFileBaseline before;
                    if (freshLogBaseline.Files.TryGetValue(log.FullName, out before))
                    {
                        // A creation time more than 1 second after the recorded one, and not
                        // before the cutoff, means the file was replaced or recreated, so it is
                        // read from the start.
                        bool replacedOrTruncated = finalMeasurement.CreationTime > before.CreationTime.AddSeconds(1)
                            && finalMeasurement.CreationTime >= minimumFreshContentAt;
                        if (replacedOrTruncated) start = 0;
                        else if (finalMeasurement.Length > before.Length) start = before.Length;
                        else if (finalMeasurement.LastWriteTime > before.LastWriteTime && finalMeasurement.LastWriteTime >= minimumFreshContentAt) start = 0;
                        else continue;
                    }
                    else if (finalMeasurement.CreationTime >= minimumFreshContentAt || finalMeasurement.LastWriteTime >= minimumFreshContentAt) start = 0;
                    else continue;
                }
                // Keeps the start within 0 and the snapshot length; a range with no bytes yields
                // no work item.
                start = Math.Max(0L, Math.Min(start, finalMeasurement.Length));
                long available = finalMeasurement.Length - start;
                if (available > 0)
                {
                    items.Add(new LogWorkItem { File = log, StartOffset = start, EndOffset = finalMeasurement.Length, AvailableBytes = available });
                    if (freshLogBaseline != null) AddTechnical("بخش جدید لاگ", log.Name + "; StartOffset=" + start + "; EndOffset=" + finalMeasurement.Length + "; Bytes=" + available);
                }
            }
            return items;
        }

        /// <summary>
        /// "client.log" becomes "client-after-cleanup.log"; a name with no extension just gets the
        /// suffix.
        /// </summary>
        private static string FreshLogOutputName(string originalName)
        {
            string extension = Path.GetExtension(originalName);
            string stem = Path.GetFileNameWithoutExtension(originalName);
            return stem + "-after-cleanup" + extension;
        }

        /// <summary>
        /// Returns the last maximumBytes bytes of [startOffset, endOffset) as text. The range is
        /// clamped to the file's current length in case the file shrank after the snapshot. With
        /// start 1,000, end 5,000 and a limit of 1,024, it reads bytes 3,976 to 5,000.
        /// </summary>
        internal static string ReadTailFromRange(string path, long startOffset, long endOffset, int maximumBytes)
        {
            // The shared read/write/delete mode lets the client keep writing to, or rotating, the
            // file while it is read.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long safeEnd = Math.Max(0L, Math.Min(endOffset, stream.Length));
                long safeStart = Math.Max(0L, Math.Min(startOffset, safeEnd));
                long available = safeEnd - safeStart;
                long toRead = Math.Min(available, maximumBytes);
                long position = safeEnd - toRead;
                stream.Seek(position, SeekOrigin.Begin);
                byte[] bytes = new byte[(int)toRead];
                int read = 0;
                // Read may return fewer bytes than asked, so the loop continues until the buffer
                // is full or the stream ends, and only the bytes actually read are decoded.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // Invalid bytes are not thrown on, so a tail that starts in the middle of a
                // multi-byte character decodes with a replacement character instead of failing.
                return new UTF8Encoding(false, false).GetString(bytes, 0, read);
            }
        }

        /// <summary>
        /// Copies bytes [startOffset, endOffset) of a file that may still be open in the client,
        /// clamped to the source's current length. An existing destination file is overwritten.
        /// </summary>
        private static void CopySharedFileRange(string source, string destination, long startOffset, long endOffset)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                long safeEnd = Math.Max(0L, Math.Min(endOffset, input.Length));
                long safeStart = Math.Max(0L, Math.Min(startOffset, safeEnd));
                input.Seek(safeStart, SeekOrigin.Begin);
                long remaining = safeEnd - safeStart;
                byte[] buffer = new byte[81920];
                while (remaining > 0)
                {
                    // The chunk is at most 81,920 bytes and never more than what remains, so the
                    // copy stops exactly at safeEnd; an early end of the source ends the copy
                    // without error.
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0) break;
                    output.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }
        /// <summary>
        /// Replaces matches of three patterns with the fixed tokens "[src]", "[health]" and
        /// "setting". Null returns an empty string and an empty string is returned as is.
        /// </summary>
        internal static string StripLogNoise(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            text = LogSourceLocation.Replace(text, "[src]");
            text = LogHealthTag.Replace(text, "[health]");
            return LogTimeoutSetting.Replace(text, "setting");
        }

        /// <summary>
        /// A line counts as a hit only if the rule's pattern matches and none of the filters do:
        /// debug-level lines, MilelixLogWindow.NonEventLine lines, quiet-level lines for rules
        /// that require error level, and the rule's own Exclude pattern when one is set.
        /// </summary>
        internal static bool RuleHitsLine(LogRule rule, string line)
        {
            if (string.IsNullOrEmpty(line) || !rule.Pattern.IsMatch(line)) return false;
            if (LogDebugLevel.IsMatch(line)) return false;
            if (MilelixLogWindow.NonEventLine.IsMatch(line)) return false;
            if (rule.ErrorLevelOnly && LogQuietLevel.IsMatch(line)) return false;
            if (rule.Exclude != null && rule.Exclude.IsMatch(line)) return false;
            return true;
        }
    }
}
