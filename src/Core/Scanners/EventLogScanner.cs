/*
 * Reads the System and Application event logs for the past 14 days and turns matching records into
 * finding cards and crash-loop items. ScanRecent14Days runs ReadLog on both logs in parallel,
 * merges the records, then passes the combined list to DetectCrashLoops and TranslateRawRecords.
 * The findings it returns are not yet reconciled: a caller runs ReconcileWithSystemState
 * separately to mark already-fixed issues as Info and to re-sort them. The extractors, regexes and
 * keyword matchers are static and stateless, so they can be used alone on RawEventRecord lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PelviMex.Core.Engine;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    /// <summary>
    /// Event & Compatibility Dynamics Engine (事件與相容性動態引擎).
    /// 
    /// Asynchronously scans the Windows Event Log across two parallel data lanes:
    ///   1) System log  — Kernel-Power 41, Kernel-Boot 29, Display 4101,
    ///                    Service Control Manager 7000/7009/7031
    ///   2) Application log — Application Error 1000, WER 1001, CVHSVC
    /// 
    /// Strictly READ-ONLY. Results are aggregated, unit-normalized (UTC Z suffix ISO 8601),
    /// localized (zh-TW), and reconciled against the current system state so
    /// already-remediated issues (e.g. Event 29 fast-startup wakeups while fast startup is off)
    /// are explicitly marked as mitigated rather than "still broken".
    /// </summary>
    public class EventLogScanner
    {
        /// <summary>Maximum raw records pulled per query per log.</summary>
        private const int MaxRecordsPerLog = 500;

        /// <summary>14 days expressed in milliseconds for the EventLogQuery timediff filter.</summary>
        private const long FourteenDaysMs = 14L * 24 * 60 * 60 * 1000;

        /// <summary>
        /// Exact localized note used when the Event 29 finding is neutralized because
        /// Kill Fast Startup (HiberbootEnabled = 0) is already active.
        /// Exposed as a constant so the UI layer can reuse the same string in its reconcile notice.
        /// </summary>
        public const string Boot29MitigatedNote = "✅ 目前快速啟動已為關閉狀態（此為先前殘留紀錄，持續觀察即可）。";

        /// <summary>
        /// Exact safe Action text used for the Event 41 (KP41) finding when Kill Fast Startup
        /// (HiberbootEnabled = 0) is already active. Re-points the customer toward
        /// power-supply / stability diagnostics while preserving the original timestamp.
        /// </summary>
        public const string Kp41FastStartupOffAction = "目前快速啟動已為關閉狀態；建議檢查電源供應器、插座供電穩定度或套用其餘穩定性優化項目並持續觀察。";

        /// <summary>Synchronous public entry point.</summary>
        public List<EventFinding> ScanRecent14Days(List<string> warnings)
        {
            // The crash-loop list is computed and thrown away here; callers that want it use the
            // out overload.
            List<CrashLoopItem> innerCrashLoops;
            return ScanRecent14Days(warnings, out innerCrashLoops);
        }

        /// <summary>
        /// Synchronous public entry point with CrashLoop telemetry output.
        /// </summary>
        public List<EventFinding> ScanRecent14Days(List<string> warnings, out List<CrashLoopItem> crashLoops)
        {
            // Each lane gets its own record and warning lists, so the two tasks never write to the
            // same collection and need no locking.
            List<RawEventRecord> sysRecords = new List<RawEventRecord>();
            List<RawEventRecord> appRecords = new List<RawEventRecord>();
            List<string> sysWarnings = new List<string>();
            List<string> appWarnings = new List<string>();

            // True two-lane parallel reads over separate managed readers.
            Task tSys = Task.Run(delegate { ReadLog("System", sysRecords, sysWarnings); });
            // Both tasks start right away; WaitAll blocks until both readers finish. ReadLog
            // catches its own exceptions, so a failing log does not fault its task.
            Task tApp = Task.Run(delegate { ReadLog("Application", appRecords, appWarnings); });
            Task.WaitAll(tSys, tApp);

            // A null warnings list is allowed; lane warnings are then dropped. When it is given,
            // System warnings always come before Application warnings.
            if (warnings != null)
            {
                warnings.AddRange(sysWarnings);
                warnings.AddRange(appWarnings);
            }

            // System records come first in the merged list. Neither consumer depends on this
            // order: crash loops and findings compare timestamp strings instead of list position.
            List<RawEventRecord> all = new List<RawEventRecord>(sysRecords.Count + appRecords.Count);
            all.AddRange(sysRecords);
            all.AddRange(appRecords);

            // Event 7031 comes from the System lane and event 1000 from the Application lane, so
            // crash-loop grouping needs the merged list rather than either lane alone.
            crashLoops = DetectCrashLoops(all, 5); // >= 5 occurrences in 14 days triggers CrashLoop struct.

            // The same merged list feeds the findings. TranslateRawRecords skips 7031 records, so
            // a service crash shows up only as a crash-loop item and is never counted twice.
            return TranslateRawRecords(all);
        }

        /// <summary>
        /// Constructs the native XPath query string for an event log lane,
        /// filtered to the relevant providers / event IDs within the 14-day (1,209,600,000 ms) rolling window.
        /// </summary>
        public static string BuildEventLogXPath(string logName)
        {
            // Any log name other than Application, compared case-insensitively, gets the System
            // query. The timediff bound is FourteenDaysMs, which is 14 × 86,400,000 =
            // 1,209,600,000 ms before the current time.
            if (string.Equals(logName, "Application", StringComparison.OrdinalIgnoreCase))
            {
                // CVHSVC Error/Warning/Critical, Application Errors (1000), WER Faults (1001)
                return string.Format(
                    "*[System[TimeCreated[timediff(@SystemTime) <= {0}] and ((Provider[@Name='CVHSVC'] and (Level=1 or Level=2 or Level=3)) or (Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Windows Error Reporting'] and EventID=1001))]]",
                    FourteenDaysMs);
            }

            // System log: Kernel-Power 41, Kernel-Boot 29, Display 4101, SCM 7000/7009/7031
            return string.Format(
                "*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (Level=1 or Level=2 or Level=3) and (EventID=41 or EventID=29 or EventID=4101 or EventID=7000 or EventID=7009 or EventID=7031)]]",
                FourteenDaysMs);
        }

        /// <summary>Per-log reader: builds an EventLogQuery, reverses direction to get newest first, trims to 500.</summary>
        private static void ReadLog(string logName, List<RawEventRecord> output, List<string> warnings)
        {
            // The Application query filters by provider, but the System query filters only by
            // level and event ID. Events from other providers with IDs such as 41 can therefore
            // arrive here, and TranslateRawRecords drops them by checking the provider.
            string xPath = BuildEventLogXPath(logName);

            // Everything, from building the query to reading the last record, sits inside one try.
            // A failure partway through keeps the records already added to output and reports only
            // a warning.
            try
            {
                EventLogQuery query = new EventLogQuery(logName, PathType.LogName, xPath);
                query.ReverseDirection = true; // Newest entries first (500 limit focuses on latest).

                // The reader is disposed even when ReadEvent throws.
                using (EventLogReader reader = new EventLogReader(query))
                {
                    // ReadEvent returns null when the query has no more matches. The counter check
                    // comes first, so once 500 records have been read no further record is
                    // fetched.
                    int read = 0;
                    EventRecord evt;
                    while (read < MaxRecordsPerLog && (evt = reader.ReadEvent()) != null)
                    {
                        // Each EventRecord holds a native handle, so it is disposed right after it
                        // has been copied into the RawEventRecord.
                        using (evt)
                        {
                            read++;
                            RawEventRecord r = new RawEventRecord();
                            r.LogName = logName;
                            r.ProviderName = evt.ProviderName ?? string.Empty;
                            r.EventId = evt.Id;
                            // A record with no level is given 4, which is above the 1–3 range used
                            // elsewhere. It then fails the Level <= 3 test of the CVHSVC branch in
                            // TranslateRawRecords.
                            r.Level = evt.Level.HasValue ? evt.Level.Value : (byte)4;
                            // A missing timestamp falls back to the time of the read, which makes
                            // such a record count as the newest in any latest-time comparison.
                            r.TimeCreated = evt.TimeCreated.HasValue ? evt.TimeCreated.Value : DateTime.Now;
                            // Properties are pulled before the message because
                            // SafeFormatDescription falls back to them when formatting fails.
                            r.RawProperties = SafeExtractProperties(evt);
                            r.Message = SafeFormatDescription(evt, r.RawProperties);
                            output.Add(r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The warning text combines the log name with the exception message, so the caller
                // can see which lane was skipped.
                if (warnings != null) warnings.Add(string.Format("讀取 {0} 事件檢視器記錄略過：{1}", logName, ex.Message));
            }
        }

        /// <summary>Pulls the first few named properties off an event without throwing on truncated/empty payloads.</summary>
        private static List<string> SafeExtractProperties(EventRecord record)
        {
            // The method never returns null. An empty list means either no payload or an exception
            // before the first property was read.
            List<string> props = new List<string>();
            try
            {
                if (record != null && record.Properties != null && record.Properties.Count > 0)
                {
                    // At most the first six properties are kept. Index 0 and index 1 are the ones
                    // the service-name and crash-target extractors read.
                    for (int i = 0; i < record.Properties.Count && i < 6; i++)
                    {
                        object v = record.Properties[i].Value;
                        // Null property values become empty strings, which keeps list positions
                        // stable; for example, index 1 still means the second property.
                        props.Add(v != null ? v.ToString() : string.Empty);
                    }
                }
            }
            catch { /* Truncated/unmounted event payload — no native properties are available. This is expected. */ }
            // If an exception occurs after some properties were added, the partial list is
            // returned as it stands.
            return props;
        }

        /// <summary>Formats the human description, falling back to concatenated properties when provider metadata is missing.</summary>
        private static string SafeFormatDescription(EventRecord record, List<string> rawProps)
        {
            // Provider-formatted text is used whenever it is non-empty. Only a throw or an empty
            // result reaches the property fallback.
            try
            {
                string desc = record.FormatDescription();
                if (!string.IsNullOrEmpty(desc)) return desc;
            }
            catch { /* Provider metadata DLL is missing or unreadable at this moment. */ }

            if (rawProps != null && rawProps.Count > 0)
            {
                List<string> nonEmpty = new List<string>();
                for (int i = 0; i < rawProps.Count; i++)
                {
                    if (!string.IsNullOrEmpty(rawProps[i])) nonEmpty.Add(rawProps[i]);
                }
                // Empty entries are skipped before joining; for example, ["Foo", "", "Bar"] gives
                // "Foo | Bar". If every property is empty, Join of an empty array returns an empty
                // string.
                return string.Join(" | ", nonEmpty.ToArray());
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches the localized 7009 text in either of two script variants. The lazy group takes
        /// the shortest run between the leading wait phrase and the trailing timeout phrase; spaces
        /// on both sides are consumed outside the group.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Zh7009Regex =
            new System.Text.RegularExpressions.Regex("(?:等候|等待)\\s*(.+?)\\s*(?:服務連線時發生逾時|服务连接超时)", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// The leading error clause is optional, so the group can also start at the beginning of
        /// the message. Because the match is lazy, the capture ends at the first failed-to-start
        /// phrase it meets.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Zh7000Regex =
            new System.Text.RegularExpressions.Regex("(?:由於下列錯誤，\\s*|由于下列错误，\\s*)?(.+?)\\s*(?:服務無法啟動|服务无法启动)", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// With no trailing service-to-connect phrase, the $ alternative lets the lazy group run to
        /// the end of the text. For example, "…waiting for the Foo service to connect." yields
        /// "Foo".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex En7009Regex =
            new System.Text.RegularExpressions.Regex("waiting for (?:the\\s+)?(.+?)(?:\\s+service to connect|$)", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// For example, "The Foo service failed to start due to…" yields "Foo". "The" is required,
        /// so text without it gives no match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex En7000Regex =
            new System.Text.RegularExpressions.Regex("The\\s+(.+?)\\s+service failed to start", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// The capture stops at the first comma or line break; for example, "Faulting application
        /// name: foo.exe, version: 1.0" yields "foo.exe".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex En1000Regex =
            new System.Text.RegularExpressions.Regex("Faulting application name\\s*:\\s*([^,\\r\\n]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Accepts a half-width or full-width colon after the label and stops at either width of
        /// comma or at a line break.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ZhTw1000Regex =
            new System.Text.RegularExpressions.Regex("失敗的應用程式名稱\\s*[:：]\\s*([^,，\\r\\n]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Same shape as ZhTw1000Regex, using the other script's label.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ZhCn1000Regex =
            new System.Text.RegularExpressions.Regex("错误应用程序名称\\s*[:：]\\s*([^,，\\r\\n]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// For example, "The Foo service terminated unexpectedly." yields "Foo".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex En7031Regex =
            new System.Text.RegularExpressions.Regex("The\\s+(.+?)\\s+service terminated unexpectedly", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Multiline is not set, so ^ matches only at the very start of the text, and the
        /// alternative lets a match begin after any CR or LF. The optional group accepts the phrase
        /// with or without its extra character.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ZhTw7031Regex =
            new System.Text.RegularExpressions.Regex("(?:^|[\\r\\n])\\s*(.+?)\\s*服務未預期(?:地)?終止",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Anchored the same way as ZhTw7031Regex, with the other script's phrase.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ZhCn7031Regex =
            new System.Text.RegularExpressions.Regex("(?:^|[\\r\\n])\\s*(.+?)\\s*服务意外终止",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Requires P1, then a colon or equals sign, an optional 0x, and 141 bounded by \b. So
        /// "P1=0x141" matches, but "P1: 1410" does not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Lke141ParamRegex =
            new System.Text.RegularExpressions.Regex("\\bP1\\s*[:=]\\s*(?:0x)?141\\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Extracts the actual name of a service that timed out on SCM Event 7000 or 7009.
        /// Prefers the named property ([1] for 7009, [0] for 7000) and falls back to a strictly
        /// scoped regex over the English ("waiting for X to connect") and zh-TW/zh-CN
        /// ("等候 X 服務連線時發生逾時" / "XXX 服务连接超时" / "由於下列錯誤，XXX 服務無法啟動" / "AAA 服务无法启动") message text.
        /// Returns the trimmed service name, or string.Empty if no match is possible.
        /// </summary>
        public static string ExtractTimedOutServiceName(RawEventRecord r)
        {
            // Every failure path returns string.Empty, never null; callers treat empty as "no
            // service name".
            if (r == null) return string.Empty;

            string text = r.Message ?? string.Empty;
            string name = string.Empty;

            // For 7009 the property at index 1 wins over the message text, then the localized
            // regex is tried, then the English one; each later step runs only while name is still
            // blank.
            if (r.EventId == 7009)
            {
                // Event 7009: "A timeout was reached (N milliseconds) while waiting for the X service to connect."
                if (r.RawProperties != null && r.RawProperties.Count > 1 && !string.IsNullOrWhiteSpace(r.RawProperties[1]))
                {
                    // Only index 1 is read for 7009; the property at index 0 is never used as the
                    // name for this event.
                    name = r.RawProperties[1];
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    Match mz = Zh7009Regex.Match(text);
                    if (mz.Success) name = mz.Groups[1].Value;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    Match me = En7009Regex.Match(text);
                    if (me.Success) name = me.Groups[1].Value;
                }
            }
            else if (r.EventId == 7000)
            {
                // Event 7000: ParameterName=param1 ("The XXX service failed to start due to the following error: ...")
                if (r.RawProperties != null && r.RawProperties.Count > 0 && !string.IsNullOrWhiteSpace(r.RawProperties[0]))
                {
                    // For 7000 the first property is taken as the service name before any message
                    // text is parsed.
                    name = r.RawProperties[0];
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    Match mz = Zh7000Regex.Match(text);
                    if (mz.Success) name = mz.Groups[1].Value;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    Match me = En7000Regex.Match(text);
                    if (me.Success) name = me.Groups[1].Value;
                }
            }
            else
            {
                // Any other event ID tries all four patterns in a fixed order, localized 7009,
                // localized 7000, English 7009, English 7000, and keeps the first success.
                Match mz = Zh7009Regex.Match(text);
                if (!mz.Success) mz = Zh7000Regex.Match(text);
                if (!mz.Success) mz = En7009Regex.Match(text);
                if (!mz.Success) mz = En7000Regex.Match(text);
                if (mz.Success) name = mz.Groups[1].Value;
            }

            // A whitespace-only capture is treated the same as no match.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            // Strip surrounding whitespace, quotes, brackets and trailing punctuation.
            name = name.Trim().Trim(
                '"', '\'',
                '「', '」', '『', '』',
                '。', '.');

            // Names longer than 120 characters are cut, and the cut is trimmed again in case it
            // ends on a space.
            if (name.Length > 120) name = name.Substring(0, 120).Trim();
            return name;
        }

        
        /// <summary>
        /// Extracts the target faulting application name from Application Error 1000 or the
        /// service name from SCM 7031. Prefers RawProperties[0] (normalized EventData [0]), and falls 
        /// back to bilingual regex over the formatted summary text.
        /// </summary>
        public static string ExtractCrashTargetName(RawEventRecord r)
        {
            // Returns string.Empty, never null, so DetectCrashLoops can skip records with a blank
            // target.
            if (r == null) return string.Empty;

            string name = string.Empty;

            // 1. Normalized EventData[0] property
            if (r.RawProperties != null && r.RawProperties.Count > 0 && !string.IsNullOrWhiteSpace(r.RawProperties[0]))
            {
                // The property at index 0 is preferred for every event ID, so the regexes below
                // run only when the payload is missing or its first value is blank.
                name = r.RawProperties[0];
            }

            // 2. Fallback regex on raw formatted message
            string text = r.Message ?? string.Empty;
            // An empty message skips every regex, so a record with neither properties nor text
            // yields an empty name.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrEmpty(text) == false)
            {
                // For 1000, both localized labels are tried before the English one; the first
                // success wins.
                if (r.EventId == 1000)
                {
                    Match mz = ZhTw1000Regex.Match(text);
                    if (!mz.Success) mz = ZhCn1000Regex.Match(text);
                    if (!mz.Success) mz = En1000Regex.Match(text);
                    if (mz.Success) name = mz.Groups[1].Value;
                }
                else if (r.EventId == 7031)
                {
                    // For 7031 the localized phrases are tried before the English "service
                    // terminated unexpectedly".
                    Match mz = ZhTw7031Regex.Match(text);
                    if (!mz.Success) mz = ZhCn7031Regex.Match(text);
                    if (!mz.Success) mz = En7031Regex.Match(text);
                    if (mz.Success) name = mz.Groups[1].Value;
                }
                else
                {
                    // Other event IDs try all six patterns, the application-name ones before the
                    // service-terminated ones.
                    Match mz = ZhTw1000Regex.Match(text);
                    if (!mz.Success) mz = ZhCn1000Regex.Match(text);
                    if (!mz.Success) mz = En1000Regex.Match(text);
                    if (!mz.Success) mz = ZhTw7031Regex.Match(text);
                    if (!mz.Success) mz = ZhCn7031Regex.Match(text);
                    if (!mz.Success) mz = En7031Regex.Match(text);
                    if (mz.Success) name = mz.Groups[1].Value;
                }
            }

            // A blank result here leads DetectCrashLoops to skip the record.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            // Trim line breaks, quotes, brackets and punctuation
            name = name.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks become spaces and outer whitespace is trimmed first. Then only the
            // listed quote, bracket and punctuation characters are stripped, and only from the
            // ends; for example, "「foo.exe」," becomes "foo.exe".
            name = name.Trim(
                '"', '\'',
                '「', '」', '『', '』',
                '[', ']',
                '(', ')', '（', '）',
                '。', '.', ',', '，',
                ':', '：');

            // Same 120-character cap as ExtractTimedOutServiceName.
            if (name.Length > 120) name = name.Substring(0, 120).Trim();
            return name;
        }

        /// <summary>
        /// Detects recurring application / service crash loops (閃退 / 背景反覆崩潰) by aggregating Event 1000
        /// (Application Error) and Event 7031 (Service Control Manager) occurrences over the trailing
        /// 14-day purview. Pinpoints applications, background services, and critical Taiwan components
        /// that crash 5 or more times.
        /// </summary>
        public static List<CrashLoopItem> DetectCrashLoops(IList<RawEventRecord> records)
        {
            // Fixes the threshold at 5, matching the value ScanRecent14Days passes.
            return DetectCrashLoops(records, 5);
        }

        /// <summary>
        /// Core CrashLoop tabulator/grouper.
        /// Groups, tracks CrashCount >= minOccurrences per (SourceType, TargetName) tuple,
        /// and assigns deterministic sorting + component classification.
        /// </summary>
        public static List<CrashLoopItem> DetectCrashLoops(IList<RawEventRecord> records, int minOccurrences)
        {
            // A zero or negative threshold falls back to 5, so a caller cannot make every single
            // crash count as a loop.
            if (minOccurrences <= 0) minOccurrences = 5;

            List<CrashLoopItem> results = new List<CrashLoopItem>();
            if (records == null || records.Count == 0) return results;

            // Group keys ignore case, so "foo.exe" and "FOO.EXE" share one item, and that item
            // keeps the spelling of the first record seen.
            Dictionary<string, CrashLoopItem> groups = new Dictionary<string, CrashLoopItem>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < records.Count; i++)
            {
                RawEventRecord r = records[i];
                if (r == null) continue;

                string provider = r.ProviderName ?? string.Empty;

                // A record with an empty provider still counts. A non-empty provider must contain
                // the expected name as a substring, ignoring case.
                bool isAppError1000 = r.EventId == 1000 && 
                                      (string.IsNullOrEmpty(provider) || ContainsIgnoreCase(provider, "Application Error"));
                bool isServiceCrash7031 = r.EventId == 7031 &&
                                          (string.IsNullOrEmpty(provider) || ContainsIgnoreCase(provider, "Service Control Manager"));

                // Only 1000 and 7031 records are counted; every other record is skipped before any
                // name is extracted.
                if (!isAppError1000 && !isServiceCrash7031) continue;

                // Records whose target name cannot be extracted are dropped instead of being
                // grouped under an empty key.
                string targetName = ExtractCrashTargetName(r);
                if (string.IsNullOrWhiteSpace(targetName)) continue;

                string sourceType = isServiceCrash7031 ? "Service" : "Application";
                // The source type is part of the key, so a service and an application with the
                // same name form separate groups.
                string groupKey = sourceType + "|" + targetName;

                DateTime recordTime = r.TimeCreated;
                // Both strings are stored per item. The UTC form has a fixed width, which lets
                // later records be compared as text instead of being parsed back.
                string utcString = recordTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                string localString = recordTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                CrashLoopItem item;
                // The first record of a group sets its EventId, TargetName and SourceType; later
                // records only raise the count and may move the latest time.
                if (!groups.TryGetValue(groupKey, out item))
                {
                    item = new CrashLoopItem();
                    item.TargetName = targetName;
                    item.SourceType = sourceType;
                    item.EventId = r.EventId;
                    item.CrashCount = 1;
                    item.LatestTimeUtc = utcString;
                    item.LatestTimeLocal = localString;
                    groups[groupKey] = item;
                }
                else
                {
                    item.CrashCount += 1;
                    // Ordinal comparison of fixed-width "yyyy-MM-ddTHH:mm:ssZ" strings orders them
                    // by time. For example, "2020-01-02T00:00:00Z" compares greater than
                    // "2020-01-01T23:59:59Z".
                    if (string.Compare(utcString, item.LatestTimeUtc, StringComparison.Ordinal) > 0)
                    {
                        item.LatestTimeUtc = utcString;
                        item.LatestTimeLocal = localString;
                    }
                }
            }

            // Filter, classify, and collect items reaching the minOccurrences threshold
            foreach (KeyValuePair<string, CrashLoopItem> kv in groups)
            {
                CrashLoopItem item = kv.Value;
                // With the default threshold, a group of 4 is dropped and a group of 5 is kept.
                // Groups below the threshold are never classified.
                if (item.CrashCount >= minOccurrences)
                {
                    // Classification fills in the label, explanation and advice fields on the item
                    // that is returned.
                    ClassifyCrashLoopMetadata(item);
                    results.Add(item);
                }
            }

            // Sort: Descending by CrashCount, then Ascending alphabetically by TargetName
            results.Sort(delegate(CrashLoopItem a, CrashLoopItem b) {
                // Higher counts come first. Equal counts fall back to a case-insensitive name
                // order, so items with 9, 7 and 7 crashes sort as 9, then the two 7s
                // alphabetically.
                int cmp = b.CrashCount.CompareTo(a.CrashCount);
                if (cmp != 0) return cmp;
                return string.Compare(a.TargetName, b.TargetName, StringComparison.OrdinalIgnoreCase);
            });

            return results;
        }

        /// <summary>
        /// Core taxonomical mapper. Analyzes target name tokens to assign component details,
        /// safe IT localized recommendations, and identify Taiwan critical components.
        /// Strictly read-only; 絕不自動刪除任何系統或認證組件。
        /// </summary>
        private static void ClassifyCrashLoopMetadata(CrashLoopItem item)
        {
            // A null item is ignored. The checks below run in order, the first match wins and
            // returns, and the generic fallback applies only when nothing earlier matched.
            if (item == null) return;
            string text = item.TargetName ?? string.Empty;

            // 1. Taiwan high-priority critical components (NEVER suggest deletion)
            if (ContainsIgnoreCase(text, "nhiicc") || MatchesTokenKeyword(text, "nhi") || ContainsIgnoreCase(text, "健保"))
            {
                // The first critical rule uses a substring test for one keyword and a token test
                // for the short keyword, so a name that only contains those letters inside a
                // longer word does not match.
                item.ComponentLabel = "健保卡網路服務元件";
                item.IsTaiwanCriticalComponent = true;
                item.PlainExplanation = string.Format(
                    "偵測到健保卡網路服務元件（{0}）近 14 天內異常中止達 {1} 次，可能在背景反覆重啟並寫入錯誤紀錄，但不應直接移除以免影響健保卡或報稅認證。",
                    text, item.CrashCount);
                item.SafeAdvice = "🛡️ 此為台灣關鍵元件，本軟體絕不自動刪除或停用。建議檢查健保卡讀卡機 USB 接頭是否鬆脫，或至中央健康保險署官網重新安裝最新版健保卡網路服務元件。";
                return;
            }

            // Longer keywords use plain substring tests. The short ones, irx and fisc, use
            // whole-token matching so that names merely containing those letters do not match.
            if (ContainsIgnoreCase(text, "hicos") || 
                ContainsIgnoreCase(text, "hipki") || 
                ContainsIgnoreCase(text, "moica") || 
                ContainsIgnoreCase(text, "smartcard") || 
                ContainsIgnoreCase(text, "webatm") || 
                MatchesTokenKeyword(text, "irx") || 
                ContainsIgnoreCase(text, "twca") || 
                MatchesTokenKeyword(text, "fisc") ||
                ContainsIgnoreCase(text, "自然人憑證") ||
                ContainsIgnoreCase(text, "報稅"))
            {
                item.ComponentLabel = "台灣報稅／自然人憑證／金融讀卡機元件";
                item.IsTaiwanCriticalComponent = true;
                item.PlainExplanation = string.Format(
                    "偵測到台灣報稅／自然人憑證或金融讀卡機安全元件（{0}）近 14 天內異常中止達 {1} 次，反覆當機重啟可能影響背景反應速度，但不可隨意刪除。",
                    text, item.CrashCount);
                item.SafeAdvice = "🛡️ 此為台灣關鍵元件，本軟體絕不自動刪除或停用。建議檢查晶片讀卡機接觸與驅動狀態，或至內政部憑證管理中心／銀行官網下載最新版元件覆蓋安裝。";
                return;
            }

            // 2. Background print spooler
            if (ContainsIgnoreCase(text, "spoolsv") || ContainsIgnoreCase(text, "print spooler") || ContainsIgnoreCase(text, "印表機多工緩衝"))
            {
                // This rule is checked after the two critical rules, so a name that matches both
                // is labelled critical.
                item.ComponentLabel = "印表機多工緩衝處理器";
                item.IsTaiwanCriticalComponent = false;
                item.PlainExplanation = string.Format(
                    "Windows 印表機多工緩衝處理器（{0}）近 14 天內異常崩潰達 {1} 次，常見原因為卡住的列印工作或舊版印表機驅動程式衝突。",
                    text, item.CrashCount);
                item.SafeAdvice = "建議至 Windows「設定 → 藍牙與裝置 → 印表機與掃描器」取消卡住的列印佇列，並更新原廠最新印表機驅動（純唯讀建議，不會自動更動設定）。";
                return;
            }

            // 3. High-frequency third-party software (高頻第三方軟體: browsers and Electron apps)
            if (ContainsIgnoreCase(text, "spotify") || 
                ContainsIgnoreCase(text, "discord") || 
                ContainsIgnoreCase(text, "teams") || 
                MatchesExactBaseName(text, "code") || 
                ContainsIgnoreCase(text, "electron") || 
                ContainsIgnoreCase(text, "chrome") || 
                ContainsIgnoreCase(text, "msedge") || 
                ContainsIgnoreCase(text, "brave") || 
                ContainsIgnoreCase(text, "firefox") || 
                ContainsIgnoreCase(text, "slack") || 
                MatchesExactBaseName(text, "line"))
            {
                // "code" and "line" are compared as whole base names, so "code.exe" matches while
                // "vscode.exe" and "pipeline.exe" do not. The other keywords in this rule are
                // plain substrings.
                item.ComponentLabel = "瀏覽器或 Electron 應用程式渲染引擎";
                item.IsTaiwanCriticalComponent = false;
                item.PlainExplanation = string.Format(
                    "偵測到「{0}」在近 14 天內異常中止達 {1} 次，常見原因為顯示卡硬體加速衝突、擴充套件異常或舊版渲染引擎快取錯誤。",
                    text, item.CrashCount);
                item.SafeAdvice = "建議將該應用程式更新至最新版本，或於該軟體設定中暫時關閉「硬體加速」測試是否改善（純唯讀提醒，絕不觸碰您的登入狀態與個人資料）。";
                return;
            }

            // 4. Generic services and loops fallback
            item.ComponentLabel = item.EventId == 7031 ? "Windows 背景服務異常重啟" : "背景應用程式反覆崩潰";
            // The fallback label above depends on the item's EventId, 7031 against anything else,
            // and is set before the flag and the texts.
            item.IsTaiwanCriticalComponent = false;
            item.PlainExplanation = string.Format(
                "偵測到「{0}」在近 14 天內於背景反覆異常中止達 {1} 次，這類「隱形崩潰循環」會不斷觸發系統錯誤回報並拖慢電腦流暢度。",
                text, item.CrashCount);
            item.SafeAdvice = "建議至該軟體官網更新至最新版本，或確認是否為已不再使用的舊軟體殘留元件（純唯讀診斷，本軟體絕不自動移除您的程式）。";
        }

        /// <summary>
        /// Drops one trailing ".exe", ignoring case, and compares the rest exactly; for example,
        /// "Code.EXE" matches "code", but "code.exe.bak" does not.
        /// </summary>
        private static bool MatchesExactBaseName(string rawName, string baseKeyword)
        {
            // Blank input on either side returns false instead of comparing empty strings.
            if (string.IsNullOrWhiteSpace(rawName) || string.IsNullOrWhiteSpace(baseKeyword)) return false;
            string trimmed = rawName.Trim();
            if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 4);
            }
            return string.Equals(trimmed, baseKeyword, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strictly verifies whole-word token boundaries for short Latin keywords (irx.exe, nhi.exe) 
        /// ensuring Chinese characters adjacent to the keyword do not break word boundary detection,
        /// while preventing false positives on substring matches like "fiscobrowser".
        /// </summary>
        private static bool MatchesTokenKeyword(string source, string keyword)
        {
            // Finds a keyword only where it stands as a whole token. A token edge is the start or
            // end of the string, or any character for which char.IsLetter is false, such as a dot,
            // a digit or a space.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(keyword)) return false;
            int searchStart = 0;
            // The loop stops once the remaining text is shorter than the keyword, so IndexOf is
            // never called with an invalid start.
            while (searchStart <= source.Length - keyword.Length)
            {
                int idx = source.IndexOf(keyword, searchStart, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return false;

                // For example, in "fiscobrowser.exe" the "fisc" match is followed by 'o', a
                // letter, so it fails. In "irx.exe" the match is followed by '.', so it passes.
                bool isLeftBoundary = (idx == 0) || !char.IsLetter(source[idx - 1]);
                int rightIdx = idx + keyword.Length;
                bool isRightBoundary = (rightIdx >= source.Length) || !char.IsLetter(source[rightIdx]);

                if (isLeftBoundary && isRightBoundary) return true;
                // The search resumes one character after the failed match, so a later standalone
                // occurrence in the same string can still be found.
                searchStart = idx + 1;
            }
            return false;
        }

        /// <summary>
        /// Backward-compatible HardwareInfo-only overload.
        /// </summary>
        public static void ReconcileWithHardwareState(IList<EventFinding> findings, HardwareInfo hw)
        {
            // With services null, all the service-based branches are skipped; only the BOOT29,
            // KP41, DISPLAY4101 and LKE141 rules can apply.
            ReconcileWithSystemState(findings, hw, null);
        }

        /// <summary>
        /// Annotates raw event findings against the live system state.
        /// This ensures historical or already-remediated log entries (e.g. fast-startup wake failures while Kill Fast Startup is active,
        /// cvhsvc errors when the compatibility service is already disabled, or third-party SCM timeouts already neutralized) 
        /// are downgraded to "Mitigated" rather than reporting falsely as active warnings.
        /// Sorts findings deterministically: severity (Critical before Warning/Info)
        /// then descending Count.
        /// </summary>
        public static void ReconcileWithSystemState(IList<EventFinding> findings, HardwareInfo hw, IList<ServiceStatusItem> services)
        {
            // Findings are changed in place. Null or empty input returns at once and is not
            // re-sorted.
            if (findings == null || findings.Count == 0) return;

            // A missing HiberbootEnabled value does not count as off; only an explicit 0 does.
            bool hiberbootOff = (hw != null && hw.HiberbootEnabled.HasValue && hw.HiberbootEnabled.Value == 0);
            // Without AmdClassRegSubPath, a missing EnableUlps counts as off. With a sub-path,
            // EnableUlps must be present and 0, and EnableUlpsNA must be missing or 0.
            bool amdUlpsOff = (hw != null &&
                                (string.IsNullOrEmpty(hw.AmdClassRegSubPath)
                                    ? (!hw.AmdEnableUlps.HasValue || hw.AmdEnableUlps.Value == 0)
                                    : (hw.AmdEnableUlps.HasValue && hw.AmdEnableUlps.Value == 0 &&
                                       (!hw.AmdEnableUlpsNA.HasValue || hw.AmdEnableUlpsNA.Value == 0))));
            // Both GPU rules need TdrDelay of at least 8 and PcieAspmAc missing or 0. For example,
            // TdrDelay 8 with PcieAspmAc null passes, while TdrDelay 5 fails.
            bool amdGpuFixApplied = (hw != null && hw.HasAmdGpu && amdUlpsOff &&
                                     hw.TdrDelay.HasValue && hw.TdrDelay.Value >= 8 &&
                                     (!hw.PcieAspmAc.HasValue || hw.PcieAspmAc.Value == 0));
            // This rule applies only when HasAmdGpu is false, so exactly one of the two GPU flags
            // can be true.
            bool otherGpuFixApplied = (hw != null && !hw.HasAmdGpu &&
                                       hw.TdrDelay.HasValue && hw.TdrDelay.Value >= 8 &&
                                       (!hw.PcieAspmAc.HasValue || hw.PcieAspmAc.Value == 0));
            bool gpuFixApplied = amdGpuFixApplied || otherGpuFixApplied;

            // Services are indexed twice, by ServiceName and by DisplayName, both ignoring case,
            // so event text can be matched to either one.
            Dictionary<string, ServiceStatusItem> svcByName = new Dictionary<string, ServiceStatusItem>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ServiceStatusItem> svcByDisplay = new Dictionary<string, ServiceStatusItem>(StringComparer.OrdinalIgnoreCase);

            if (services != null)
            {
                for (int i = 0; i < services.Count; i++)
                {
                    ServiceStatusItem svc = services[i];
                    if (svc == null) continue;
                    // On duplicate names the first service in the input list is kept and later
                    // ones are ignored.
                    if (!string.IsNullOrEmpty(svc.ServiceName) && !svcByName.ContainsKey(svc.ServiceName))
                    {
                        svcByName[svc.ServiceName] = svc;
                    }
                    if (!string.IsNullOrEmpty(svc.DisplayName) && !svcByDisplay.ContainsKey(svc.DisplayName))
                    {
                        svcByDisplay[svc.DisplayName] = svc;
                    }
                }
            }

            // The branches form a single else-if chain, so each finding is matched by at most one
            // rule.
            for (int i = 0; i < findings.Count; i++)
            {
                EventFinding f = findings[i];
                if (f == null) continue;

                // The stored note is used as both the mitigation note and the suggested action, so
                // the card no longer asks for a change that is already in place.
                if (hiberbootOff && string.Equals(f.Code, "BOOT29", StringComparison.OrdinalIgnoreCase))
                {
                    f.IsMitigated = true;
                    f.Severity = "Info";
                    f.MitigationNote = Boot29MitigatedNote;
                    f.SuggestedAction = Boot29MitigatedNote;
                }
                else if (hiberbootOff && string.Equals(f.Code, "KP41", StringComparison.OrdinalIgnoreCase))
                {
                    // Intentionally do NOT set IsMitigated here: a past Kernel-Power 41 crash stays
                    // visible. Only the suggested action is re-pointed toward power-supply / stability
                    // diagnostics; the original timestamp is never touched.
                    f.SuggestedAction = Kp41FastStartupOffAction;
                }
                else if (gpuFixApplied &&
                         (string.Equals(f.Code, "DISPLAY4101", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(f.Code, "LKE141", StringComparison.OrdinalIgnoreCase)))
                {
                    // Display resets and LiveKernelEvent 141 findings are both covered by the same
                    // GPU settings and get the same treatment.
                    f.IsMitigated = true;
                    f.Severity = "Info";
                    // Which note is used depends on amdGpuFixApplied; the other note applies when
                    // only otherGpuFixApplied holds.
                    f.MitigationNote = amdGpuFixApplied
                        ? "✅ 已套用顯卡防黑屏穩定參數（停用 ULPS 與放寬 TDR 逾時），此為調整前之歷史紀錄，持續觀察即可。"
                        : "✅ 已套用顯示卡防黑屏穩定參數（放寬 TDR 逾時至 8 秒並穩定化 PCIe 電源設定），此為調整前之歷史紀錄，持續觀察即可。";
                    f.SuggestedAction = f.MitigationNote;
                }
                else if (services != null && services.Count > 0 &&
                         string.Equals(f.Code, "ATIECLXX", StringComparison.OrdinalIgnoreCase))
                {
                    ServiceStatusItem ext;
                    // Lookup is by ServiceName only. A missing service counts the same as one with
                    // StartType 4, the Windows value for disabled.
                    if (!svcByName.TryGetValue("AMD External Events Utility", out ext) ||
                        ext.StartType == 4)
                    {
                        f.IsMitigated = true;
                        f.Severity = "Info";
                        f.MitigationNote = "✅ AMD 外部事件輔助服務（AMD External Events Utility）已停用，此為調整前之歷史紀錄，不會再重複當機。";
                        f.SuggestedAction = f.MitigationNote;
                    }
                }
                else if (services != null && services.Count > 0 &&
                         string.Equals(f.Code, "CVHSVC", StringComparison.OrdinalIgnoreCase))
                {
                    ServiceStatusItem cv;
                    // StartType 2 is the Windows value for automatic start. Any other start type,
                    // or no cvhsvc entry in the list, marks the finding as mitigated.
                    bool cvShouldMitigate = !svcByName.TryGetValue("cvhsvc", out cv) || cv.StartType != 2;
                    if (cvShouldMitigate)
                    {
                        f.IsMitigated = true;
                        f.Severity = "Info";
                        f.MitigationNote = "✅ 舊版 Office 虛擬化服務（cvhsvc）已停用或改為手動，此為調整前之歷史紀錄，可安心忽略。";
                        f.SuggestedAction = f.MitigationNote;
                    }
                }
                else if (services != null && services.Count > 0 &&
                         string.Equals(f.Code, "SCM_TIMEOUT", StringComparison.OrdinalIgnoreCase) &&
                         f.AffectedServices != null && f.AffectedServices.Count > 0)
                {
                    // If every previously affected third‑party service (not protected/MS core)
                    // was disabled (StartType = 4) or changed to Manual (StartType = 3),
                    // the finding is mitigated. Protected / Microsoft Core services remain visible.
                    bool anyAutoRemaining = false;
                    // The three flags decide the outcome together: mitigated only when no affected
                    // service is still automatic, none is unmapped or protected-and-enabled, and
                    // at least one third-party service was changed.
                    bool anyUnmappedOrProtected = false;
                    bool anyMitigatedThirdParty = false;
                    for (int j = 0; j < f.AffectedServices.Count; j++)
                    {
                        string svcName = f.AffectedServices[j] != null ? f.AffectedServices[j].ServiceName : string.Empty;
                        // Affected-service names come from event text, so matching tries
                        // ServiceName, then DisplayName, then the text inside the last
                        // parentheses.
                        ServiceStatusItem mapped = FindServiceByEventName(svcName, svcByName, svcByDisplay);
                        // A name that cannot be matched to any service blocks mitigation, because
                        // its current state is unknown.
                        if (mapped == null)
                        {
                            anyUnmappedOrProtected = true;
                        }
                        else if (mapped.IsProtected || OptimizationRuleEngine.IsMicrosoftOrWindowsCoreService(mapped))
                        {
                            // A protected or core service blocks mitigation unless it is disabled
                            // (StartType 4). A protected service on manual start still keeps the
                            // finding active.
                            if (mapped.StartType != 4) anyUnmappedOrProtected = true;
                        }
                        else if (mapped.StartType == 2)
                        {
                            // A third-party service still on automatic start (StartType 2) keeps
                            // the finding active.
                            anyAutoRemaining = true;
                        }
                        else
                        {
                            anyMitigatedThirdParty = true;
                        }
                    }
                    // For example, one third-party service on manual (3) and one on disabled (4)
                    // gives mitigation; add one unmatched name and the finding stays a warning.
                    if (!anyAutoRemaining && !anyUnmappedOrProtected && anyMitigatedThirdParty)
                    {
                        f.IsMitigated = true;
                        f.Severity = "Info";
                        f.MitigationNote = "✅ 造成開機逾時的第三方背景服務已停用或改為手動啟動，此為調整前 14 天內之歷史紀錄，將隨時間自動消除。";
                        f.SuggestedAction = f.MitigationNote;
                    }
                }
            }

            // Deterministic re-sort in place.
            List<EventFinding> ordered = new List<EventFinding>(findings);
            // Mitigated findings now rank as Info, so sorting again moves them below the remaining
            // Critical and Warning cards.
            ordered.Sort(CompareFindings);
            for (int i = 0; i < ordered.Count; i++)
            {
                // Values are written back by index instead of clearing the list, so a fixed-size
                // IList such as an array is also reordered.
                findings[i] = ordered[i];
            }
        }

        /// <summary>
        /// Returns null when nothing matches, and the caller treats null as unmapped. The
        /// parenthesized part is looked up by ServiceName only; for example, "Foo Updater (FooSvc)"
        /// tries "FooSvc".
        /// </summary>
        private static ServiceStatusItem FindServiceByEventName(string rawName, Dictionary<string, ServiceStatusItem> svcByName, Dictionary<string, ServiceStatusItem> svcByDisplay)
        {
            // Blank names never match, even though the indexes have no entry for an empty key.
            if (string.IsNullOrWhiteSpace(rawName)) return null;

            string trimmed = rawName.Trim();
            ServiceStatusItem match;

            // The exact ServiceName is tried first, so it wins over a DisplayName that happens to
            // have the same text.
            if (svcByName.TryGetValue(trimmed, out match)) return match;
            if (svcByDisplay.TryGetValue(trimmed, out match)) return match;

            // Try locating enclosed tokens
            int lp = trimmed.LastIndexOf('(');
            int rp = trimmed.LastIndexOf(')');
            // rp must be at least two characters after lp, so "()" and a ")" placed before "(" are
            // skipped.
            if (lp >= 0 && rp > lp + 1)
            {
                string inner = trimmed.Substring(lp + 1, rp - lp - 1).Trim();
                if (svcByName.TryGetValue(inner, out match)) return match;
            }

            return null;
        }

        /// <summary>
        /// Deterministic sort comparator: severity groups (Critical 0 / Warning 1 / Info 2),
        /// then descending Count within the same severity.
        /// </summary>
        private static int CompareFindings(EventFinding a, EventFinding b)
        {
            // Null findings sort after every real finding.
            if (a == null && b == null) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            // Lower rank comes first, so Critical (0) precedes Warning (1), which precedes Info or
            // any unknown severity (2).
            int sevCmp = SeverityRank(a.Severity).CompareTo(SeverityRank(b.Severity));
            if (sevCmp != 0) return sevCmp;

            // Within one severity, the finding with the higher Count comes first.
            return b.Count.CompareTo(a.Count);
        }

        /// <summary>Aggregates raw per-event records into normalized, deduplicated finding cards.</summary>
        public static List<EventFinding> TranslateRawRecords(IList<RawEventRecord> records)
        {
            // There is one card per code, so all occurrences of the same kind merge into a single
            // EventFinding with a count.
            Dictionary<string, EventFinding> map = new Dictionary<string, EventFinding>(StringComparer.OrdinalIgnoreCase);
            // The timeout counters are keyed case-insensitively, so "FooSvc" and "foosvc" are
            // counted together.
            Dictionary<string, int> timeoutAggregates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> timeoutDisplayName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null records list returns an empty list, not null.
            if (records == null) return new List<EventFinding>();

            for (int i = 0; i < records.Count; i++)
            {
                RawEventRecord r = records[i];
                if (r == null) continue;

                // Service crashes (7031) are covered by crash-loop detection.
                if (r.EventId == 7031) continue;

                // The branches below run in order and each record feeds at most one card. For
                // example, a WER 1001 with LKD_0x141 becomes LKE141 and never reaches the atieclxx
                // test.
                string provider = r.ProviderName ?? string.Empty;
                string msg = r.Message ?? string.Empty;

                // Provider is matched by substring here, whereas the Display branch below requires
                // the whole provider name to be "Display".
                if (provider.IndexOf("Kernel-Power", StringComparison.OrdinalIgnoreCase) >= 0 && r.EventId == 41)
                {
                    AddOrUpdate(map, "KP41", provider, 41, "Critical", r.TimeCreated,
                        "電腦曾發生異常斷電或強制重開機",
                        "系統在未正常關機的情況下突然重新啟動，常見原因為當機卡死後強按電源鍵、快速啟動喚醒衝突或電源供電不穩。",
                        "建議關閉 Windows 快速啟動並檢查穩定性優化項目。",
                        TruncateSample(msg));
                }
                else if (provider.IndexOf("Kernel-Boot", StringComparison.OrdinalIgnoreCase) >= 0 && r.EventId == 29)
                {
                    AddOrUpdate(map, "BOOT29", provider, 29, "Warning", r.TimeCreated,
                        "快速啟動喚醒異常（Kernel-Boot 29）",
                        "Windows 快速啟動無法順利還原上次的系統休眠映像，導致開機變慢或驅動程式異常。",
                        "建議在「穩定與開機修復」中關閉快速啟動（SSD 開機速度幾乎無影響且更穩定）。",
                        TruncateSample(msg));
                }
                else if (string.Equals(provider, "Display", StringComparison.OrdinalIgnoreCase) && r.EventId == 4101)
                {
                    AddOrUpdate(map, "DISPLAY4101", provider, 4101, "Warning", r.TimeCreated,
                        "顯示卡驅動程式曾暫時無回應（畫面黑屏或閃爍）",
                        "顯示卡驅動在運作中超過系統預設回應時間，Windows 已嘗試重新喚醒顯示卡（Event 4101）。",
                        "建議放寬 GPU TDR 逾時門檻並關閉顯卡超低功耗省電衝突。",
                        TruncateSample(msg));
                }
                else if (IsLiveKernelEvent141(r))
                {
                    // LKE141 keeps the event ID of its first record, which may be 141 or 1001.
                    AddOrUpdate(map, "LKE141", provider, r.EventId, "Warning", r.TimeCreated,
                        "顯示卡硬體逾時重設（LiveKernelEvent 141）",
                        "偵測到顯示卡在系統忙碌或省電切換時發生逾時重設，可能伴隨畫面卡頓或短暫黑屏。",
                        "建議套用顯示卡穩定性修復（放寬 TdrDelay、關閉 PCIe ASPM 與 AMD ULPS）。",
                        TruncateSample(msg));
                }
                else
                {
                    // Application Error 1000 and WER 1001 records become a card only when their
                    // message mentions atieclxx or matches the CVHSVC test; all other crashes
                    // surface only through DetectCrashLoops.
                    bool isAppError1000 = r.EventId == 1000 && (string.IsNullOrEmpty(provider) || ContainsIgnoreCase(provider, "Application Error"));
                    bool isWer1001 = r.EventId == 1001 && (string.IsNullOrEmpty(provider) || ContainsIgnoreCase(provider, "Windows Error Reporting"));
                    // The keyword is searched in the message only, not in the provider.
                    if ((isAppError1000 || isWer1001) && ContainsIgnoreCase(msg, "atieclxx"))
                    {
                        AddOrUpdate(map, "ATIECLXX", provider, r.EventId, "Warning", r.TimeCreated,
                            "AMD 顯示卡輔助程式（atieclxx）發生當機",
                            "AMD 外部事件輔助服務（AMD External Events Utility）在背景反覆當機，雖不影響基本顯示，但會消耗資源並產生大量錯誤報告。",
                            "建議停用非必要的「AMD External Events Utility」背景服務（不影響螢幕顯示功能）。",
                            TruncateSample(msg));
                    }
                    else if (r.Level <= 3 && (ContainsIgnoreCase(msg, "CVHSVC") || ContainsIgnoreCase(msg, "sftlist") || ContainsIgnoreCase(provider, "CVHSVC")))
                    {
                        // This is reached only by records with Level at most 3. A record read
                        // without a level was set to 4 and is skipped, even if it mentions CVHSVC.
                        AddOrUpdate(map, "CVHSVC", provider, r.EventId, "Warning", r.TimeCreated,
                            "舊版 Office 虛擬化服務異常（CVHSVC）",
                            "偵測到舊版 Office Starter 殘留背景服務不斷報錯，會拖慢開機並持續寫入系統錯誤記錄。",
                            "建議停用已失效的 cvhsvc / sftlist 服務以恢復系統清爽。",
                            TruncateSample(msg));
                    }
                    else if (provider.IndexOf("Service Control Manager", StringComparison.OrdinalIgnoreCase) >= 0 && (r.EventId == 7000 || r.EventId == 7009))
                    {
                        // 7000 and 7009 share one card. Its EventId and provider come from
                        // whichever of them came first in the list.
                        AddOrUpdate(map, "SCM_TIMEOUT", provider, r.EventId, "Warning", r.TimeCreated,
                            "背景服務啟動失敗或逾時（會拖慢開機）",
                            "有背景服務在開機時卡住逾時（每次最長可拖慢 30 秒）或無法啟動。",
                            "建議在「穩定與開機修復」中檢視受影響服務並調整為手動啟動或停用故障殘留服務。",
                            TruncateSample(msg));

                        // Timeout-name aggregation for per-service breakdown.
                        string svcName = ExtractTimedOutServiceName(r);
                        // A record whose service name cannot be extracted still counts toward the
                        // card, but not toward the per-service breakdown.
                        if (!string.IsNullOrEmpty(svcName))
                        {
                            int prior;
                            if (timeoutAggregates.TryGetValue(svcName, out prior))
                            {
                                timeoutAggregates[svcName] = prior + 1;
                            }
                            else
                            {
                                timeoutAggregates[svcName] = 1;
                                // The spelling seen first is kept for display, and later case
                                // variants add only to the count.
                                timeoutDisplayName[svcName] = svcName;
                            }
                        }
                    }
                }
            }

            // Enrich the SCM_TIMEOUT finding with a per-service breakdown
            // (AffectedServices List<ServiceTimeoutDetail>) and append it to FriendlyDescription.
            EventFinding scmTimeout;
            // The breakdown is added only when a timeout card exists and at least one service name
            // was extracted.
            if (map.TryGetValue("SCM_TIMEOUT", out scmTimeout) && timeoutAggregates.Count > 0)
            {
                List<ServiceTimeoutDetail> details = new List<ServiceTimeoutDetail>();
                foreach (KeyValuePair<string, int> kv in timeoutAggregates)
                {
                    details.Add(new ServiceTimeoutDetail
                    {
                        ServiceName = timeoutDisplayName[kv.Key],
                        Count = kv.Value
                    });
                }
                // Highest count first, then case-insensitive name, matching the crash-loop
                // ordering.
                details.Sort(delegate(ServiceTimeoutDetail a, ServiceTimeoutDetail b) {
                    int cmp = b.Count.CompareTo(a.Count);
                    if (cmp != 0) return cmp;
                    return string.Compare(a.ServiceName, b.ServiceName, StringComparison.OrdinalIgnoreCase);
                });

                // The full sorted list is stored, even though the description shows only five
                // entries. ReconcileWithSystemState later reads this list.
                scmTimeout.AffectedServices = details;

                // Append a concise per-service breakdown (top 5) to the description in one line.
                List<string> parts = new List<string>();
                // For example, with 7 services the description lists the top five with their
                // counts, followed by a total-count suffix.
                for (int i = 0; i < details.Count && i < 5; i++)
                {
                    parts.Add(string.Format("{0} ({1} 次)", details[i].ServiceName, details[i].Count));
                }
                if (details.Count > 5) parts.Add(string.Format("等共 {0} 項服務", details.Count));
                // The breakdown is appended to the card's base description text.
                scmTimeout.FriendlyDescription = scmTimeout.FriendlyDescription
                    + " 受影響服務："
                    + string.Join("、", parts.ToArray()) + "。";
            }

            // The final order is the same one ReconcileWithSystemState produces, so the UI sees a
            // consistent order before and after reconciling.
            List<EventFinding> output = new List<EventFinding>(map.Values);
            output.Sort(CompareFindings);
            return output;
        }

        /// <summary>
        /// Detects a LiveKernelEvent 141 (video TDR) whether exposed directly
        /// via the LiveKernelEvent provider or wrapped in a Windows Error Reporting 1001 (LKD_0x141)
        /// fault bucket.
        /// </summary>
        public static bool IsLiveKernelEvent141(RawEventRecord r)
        {
            // Returns true for a native LiveKernelEvent 141 or for a WER 1001 whose text or
            // payload points at code 141.
            if (r == null) return false;
            string provider = r.ProviderName ?? string.Empty;
            string msg = r.Message ?? string.Empty;

            // The LiveKernelEvent provider is matched by substring, the event ID exactly.
            if (ContainsIgnoreCase(provider, "LiveKernelEvent") && r.EventId == 141)
            {
                return true;
            }

            if (provider.IndexOf("Windows Error Reporting", StringComparison.OrdinalIgnoreCase) >= 0 && r.EventId == 1001)
            {
                // A message naming the LKD_0x141 bucket is enough on its own.
                if (ContainsIgnoreCase(msg, "LKD_0x141"))
                    return true;

                // The parameter regex and the property scan run only when the message also
                // mentions LiveKernelEvent, so a bare "141" property in an unrelated WER report is
                // not counted.
                if (ContainsIgnoreCase(msg, "LiveKernelEvent"))
                {
                    // For example, "P1: 141" and "P1=0x141" both match.
                    if (Lke141ParamRegex.IsMatch(msg)) return true;
                    // Only whole property values of "141" or "0x141", after trimming, count.
                    // "1410" does not.
                    if (r.RawProperties != null)
                    {
                        for (int j = 0; j < r.RawProperties.Count; j++)
                        {
                            string prop = (r.RawProperties[j] ?? string.Empty).Trim();
                            if (string.Equals(prop, "141", StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(prop, "0x141", StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>Adds a new finding card or updates count + latest time for an existing one.</summary>
        private static void AddOrUpdate(Dictionary<string, EventFinding> map, string code, string provider, int eventId, string severity,
            DateTime timeCreated, string title, string description, string suggestedAction, string sample)
        {
            EventFinding f;
            // A new card takes its severity, texts and provider from the first record; later
            // records never change those fields.
            if (!map.TryGetValue(code, out f))
            {
                f = new EventFinding();
                f.Code = code;
                f.ProviderName = provider;
                f.EventId = eventId;
                f.Severity = severity;
                f.Count = 1;
                // The fixed-width UTC string is what later calls compare against to decide which
                // record is newest.
                f.LatestTimeUtc = timeCreated.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                f.LatestTimeLocal = timeCreated.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                f.FriendlyTitle = title;
                f.FriendlyDescription = description;
                f.SuggestedAction = suggestedAction;
                f.SampleDetail = sample;
                map[code] = f;
            }
            else
            {
                // Every occurrence adds one to the count, but only a strictly newer timestamp
                // replaces the latest time and the sample.
                f.Count++;
                string utc = timeCreated.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                // Lexicographic comparison safely orders fixed-width ISO 8601 "T...Z" strings.
                if (string.Compare(utc, f.LatestTimeUtc, StringComparison.Ordinal) > 0)
                {
                    f.LatestTimeUtc = utc;
                    f.LatestTimeLocal = timeCreated.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    // An empty sample never overwrites an older, non-empty one.
                    if (!string.IsNullOrEmpty(sample)) f.SampleDetail = sample;
                }
            }
        }

        /// <summary>Maps severity strings to an integer rank for deterministic sorting (lower = more severe).</summary>
        private static int SeverityRank(string severity)
        {
            // Matching ignores case, so "critical" and "CRITICAL" both rank 0.
            if (string.Equals(severity, "Critical", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(severity, "Warning", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2; // Info and anything unrecognised.
        }

        private static bool ContainsIgnoreCase(string source, string keyword)
        {
            // An empty keyword returns false instead of matching every string, which is what
            // IndexOf with an empty string would do.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(keyword)) return false;
            return source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Produces a limited, safe one-line excerpt of the raw event text (never the entire raw XML).</summary>
        private static string TruncateSample(string msg)
        {
            // Blank messages give an empty sample, which AddOrUpdate then never uses to replace an
            // existing one.
            if (string.IsNullOrWhiteSpace(msg)) return string.Empty;
            // Line breaks become spaces so the sample always fits on one line.
            string clean = msg.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // A 250-character message becomes its first 180 characters followed by "...". Messages
            // of 180 characters or fewer are returned whole.
            if (clean.Length > 180) return clean.Substring(0, 180) + "...";
            return clean;
        }
    }
}
