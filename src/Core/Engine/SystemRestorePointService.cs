/*
 * Creates a Windows system restore point through the WMI SystemRestore class and reports what
 * actually happened in plain Chinese text. CreateRestorePoint cleans the description, queries the
 * highest restore-point sequence number before and after invoking CreateRestorePoint, and reads
 * the registry throttle interval. It then hands the return code, whether the sequence advanced,
 * the latest creation time and any exception to TranslateCreateRestorePointOutcome. That
 * translator has no side effects and maps these inputs to an OutcomeCode, a Success flag and a
 * message, while the diagnostic lines collected along the way come back in
 * RestorePointResult.Logs. All WMI work runs synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// 建立 Windows 原生系統還原點（System Restore Point）服務結果。
    /// </summary>
    public class RestorePointResult
    {
        /// <summary>是否確認成功（Success=建立成功或可確認已安全存在）。</summary>
        public bool Success { get; set; }

        /// <summary>結果代碼（"CREATED" / "THROTTLED_24H" / "CREATED_UNVERIFIED" / "ACCESS_DENIED" / "DISABLED_OR_UNSUPPORTED" / "ERROR"）。</summary>
        public string OutcomeCode { get; set; }

        /// <summary>使用者可理解的繁體中文說明。</summary>
        public string Message { get; set; }

        /// <summary>診斷日誌（含 WMI 傳回碼與建立前後還原點序號）。</summary>
        public List<string> Logs { get; set; }

        /// <summary>
        /// Non-null defaults let callers read the strings and add to Logs without checks.
        /// CreateRestorePoint replaces Logs with its own list.
        /// </summary>
        public RestorePointResult()
        {
            OutcomeCode = string.Empty;
            Message = string.Empty;
            Logs = new List<string>();
        }
    }

    /// <summary>
    /// 透過 WMI <c>SystemRestore.CreateRestorePoint</c> 建立 Windows 原廠系統還原點。
    /// <para>
    /// 還原點所在磁碟 / 還原點本身皆由作業系統原生保護，
    /// 使用者日後可經「設定 → 疑難排解與重設」或 rstrui.exe 復原 Windows 設定。
    /// </para>
    /// <para>
    /// 本服務於建立前先記錄最新還原點，建立後重新驗證：
    /// <list type="bullet">
    /// <item>ReturnValue==0 且序號遞增 → 建立成功（CREATED）。</item>
    /// <item>ReturnValue==0 但序號未遞增 → 若最新還原點仍在 Windows 節流期間內則沿用現有還原點（THROTTLED_24H）；
    ///   否則視為未確認建立（CREATED_UNVERIFIED）。</item>
    /// <item>ReturnValue==1058 / 5 / 112 → 停用功能、拒絕存取、磁碟空間不足。</item>
    /// </list>
    /// </para>
    /// <para>
    /// 介面執行緒安全：呼叫端應於背景執行緒執行本服務（WMI 操作可能耗時 0.1–1.5 秒）。
    /// </para>
    /// </summary>
    public static class SystemRestorePointService
    {
        /// <summary>
        /// Passed as RestorePointType and EventType in the WMI call. DefaultWmiTimeoutSeconds
        /// bounds the connection, the invocation and each query.
        /// </summary>
        private const uint RestorePointTypeModifySettings = 12;
        private const uint EventTypeBeginSystemChange = 100;
        private const int DefaultWmiTimeoutSeconds = 15;
        /// <summary>
        /// Used when the registry holds no usable throttle value, and by the short
        /// TranslateCreateRestorePointOutcome overload.
        /// </summary>
        private const int DefaultThrottleMinutes = 1440; // 24 小時

        /// <summary>
        /// 消毒並限制系統還原點描述長度（最多 120 個字元，去除空字元與換行）。
        /// </summary>
        public static string SanitizeAndTruncateDescription(string customDescription)
        {
            // Null, empty or whitespace input gets a default text stamped with the current local
            // time in invariant format.
            string desc = string.IsNullOrWhiteSpace(customDescription)
                ? string.Format(CultureInfo.InvariantCulture, "PC Sentinel 電腦哨兵 台灣安心版 安心備份 ({0})", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                : customDescription;

            // 去除空字元與換行（WMI 字串不可含換行）
            System.Text.StringBuilder sb = new System.Text.StringBuilder(desc.Length);
            foreach (char c in desc)
            {
                // Null, carriage return and line feed each become a space rather than being
                // removed, so words that were on separate lines stay apart.
                if (c == '\0' || c == '\r' || c == '\n')
                {
                    sb.Append(' ');
                    continue;
                }
                sb.Append(c);
            }

            string trimmed = sb.ToString().Trim();
            // Input made only of such characters trims to empty, so the default text is applied a
            // second time.
            if (string.IsNullOrEmpty(trimmed))
            {
                trimmed = string.Format(CultureInfo.InvariantCulture, "PC Sentinel 電腦哨兵 台灣安心版 安心備份 ({0})", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }

            // UTF-16 安全截斷（不在 surrogate pair 中間切斷）
            if (trimmed.Length > 120)
            {
                // Cuts at 120 UTF-16 units. If unit 120 is a high surrogate, the cut moves to 119
                // so the pair is not split, leaving 119 characters.
                int end = 120;
                if (char.IsHighSurrogate(trimmed[end - 1])) end--;
                trimmed = trimmed.Substring(0, end);
            }

            return trimmed;
        }

        /// <summary>
        /// 讀取 Windows 內建 24 小時節流機制註冊值。
        /// 預設為 1440 分鐘（24 小時）；若未設定、為負值或無法讀取，回傳 1440。
        /// </summary>
        public static int GetRestorePointThrottleMinutes()
        {
            try
            {
                // The key is opened read-only. A missing key or value, or any read or conversion
                // error, yields 1440.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("SystemRestorePointCreationFrequency");
                        if (val != null)
                        {
                            int frequency = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                            // Negative values become 1440. Zero is returned unchanged, and
                            // TranslateCreateRestorePointOutcome then skips its throttle check.
                            return frequency < 0 ? DefaultThrottleMinutes : frequency;
                        }
                    }
                }
            }
            catch
            {
            }
            return DefaultThrottleMinutes;
        }

        /// <summary>
        /// 透過 Windows 原生 API 建立系統還原點（CreateRestorePoint）。
        /// 此操作會在系統磁碟中建立 Windows 原廠還原點，使用者日後可透過 Windows 的「設定 → 疑難排解與重設」進行復原。
        /// </summary>
        public static RestorePointResult CreateRestorePoint(string customDescription)
        {
            var logs = new List<string>();

            string description = SanitizeAndTruncateDescription(customDescription);

            logs.Add("準備建立 Windows 系統還原點：" + description);

            // 建立前記錄目前最新還原點
            uint seqBefore = 0;
            DateTime? latestBefore;
            // The pre-call sequence is the baseline for sequenceAdvanced. If the query fails,
            // seqBefore stays 0 and latestBefore stays null.
            TryQueryLatestRestorePoint(out seqBefore, out latestBefore);
            logs.Add(string.Format(CultureInfo.InvariantCulture, "建立前最新還原點序號：{0}", seqBefore));

            uint? returnValue = null;
            Exception methodEx = null;
            bool sequenceAdvanced = false;
            // Starts as the pre-call time, so the throttle check still has a timestamp if the
            // later query finds none.
            DateTime? latestAfter = latestBefore;

            try
            {
                // Connects to the local root\default namespace, where SystemRestore lives.
                // TryQueryLatestRestorePoint repeats the same scope setup.
                ManagementScope scope = new ManagementScope(@"\\.\root\default");
                scope.Options.Timeout = TimeSpan.FromSeconds(DefaultWmiTimeoutSeconds);
                scope.Connect();

                using (ManagementClass mc = new ManagementClass(scope, new ManagementPath("SystemRestore"), null))
                {
                    using (ManagementBaseObject inParams = mc.GetMethodParameters("CreateRestorePoint"))
                    {
                        inParams["Description"] = description;
                        inParams["RestorePointType"] = RestorePointTypeModifySettings;
                        inParams["EventType"] = EventTypeBeginSystemChange;

                        // 顯式設定 15 秒逾時，防止防毒軟體或系統保護服務無回應時無限等待
                        InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.FromSeconds(DefaultWmiTimeoutSeconds));
                        using (ManagementBaseObject outParams = mc.InvokeMethod("CreateRestorePoint", inParams, options))
                        {
                            if (outParams != null && outParams["ReturnValue"] != null)
                            {
                                // A missing outParams or ReturnValue leaves returnValue null,
                                // which the translator reports as ERROR.
                                returnValue = Convert.ToUInt32(outParams["ReturnValue"], CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }

                // 建立後重新驗證：即使 ReturnValue==0 也必須查詢 SequenceNumber 遞增才宣告成功
                {
                    // Re-queries even after ReturnValue 0, because success requires the highest
                    // sequence number to grow, for example from 41 before to 42 after.
                    uint seqAfter = 0;
                    DateTime? latestAfterOut;
                    TryQueryLatestRestorePoint(out seqAfter, out latestAfterOut);
                    logs.Add(string.Format(CultureInfo.InvariantCulture, "CreateRestorePoint ReturnValue={0}, 建立後最新序號={1}",
                        returnValue.HasValue ? returnValue.Value.ToString(CultureInfo.InvariantCulture) : "null",
                        seqAfter));
                    sequenceAdvanced = seqAfter > seqBefore;
                    if (latestAfterOut.HasValue) latestAfter = latestAfterOut;
                }
            }
            catch (Exception ex)
            {
                // Any exception skips the re-query, so sequenceAdvanced stays false. The
                // translator checks the exception first in any case.
                methodEx = ex;
                logs.Add("呼叫 WMI SystemRestore.CreateRestorePoint 例外：" + ex.Message);
            }

            // 節流門檻（分鐘）
            int throttleMinutes = GetRestorePointThrottleMinutes();

            // Uses the current local time and the registry throttle interval, unlike the short
            // overload.
            RestorePointResult final = TranslateCreateRestorePointOutcome(returnValue, sequenceAdvanced, latestAfter, methodEx, DateTime.Now, throttleMinutes);
            // Overwrites the empty list the translator created with the log lines collected here.
            final.Logs = logs;
            return final;
        }

        /// <summary>
        /// 將 CreateRestorePoint 回傳值與「建立前 / 建立後」序號及時間戳比對，
        /// 轉譯為對一般使用者友善的繁體中文結果。
        /// 此方法為靜態、無副作用版本：時間參照點為最新還原點時間（無則為 DateTime.Now），節流分鐘數為 1440。
        /// </summary>
        /// <param name="returnValue">WMI SystemRestore.CreateRestorePoint 參數物件之 ReturnValue 欄位值（null 表示未收到回應）。</param>
        /// <param name="sequenceAdvanced">建立後重新查詢結果是否比建立前多出一個還原點。</param>
        /// <param name="latestExistingLocal">重新查詢後，系統看到的最新系統還原點之本機時間（可為 null）。</param>
        /// <param name="ex">呼叫過程中捕捉到的例外（可為 null）。</param>
        public static RestorePointResult TranslateCreateRestorePointOutcome(
            uint? returnValue,
            bool sequenceAdvanced,
            DateTime? latestExistingLocal,
            Exception ex)
        {
            // When a point is known, age is measured from that point itself, so its age is 0 and
            // any positive throttle counts as throttled. Without a point the time falls back to
            // DateTime.Now, which the throttle branch never reads because it needs a timestamp.
            return TranslateCreateRestorePointOutcome(returnValue, sequenceAdvanced, latestExistingLocal, ex, latestExistingLocal.HasValue ? latestExistingLocal.Value : DateTime.Now, DefaultThrottleMinutes);
        }

        /// <summary>
        /// 將 CreateRestorePoint 回傳值與「建立前 / 建立後」序號及時間戳比對，
        /// 轉譯為對一般使用者友善的繁體中文結果（完整版本，允許指定 localNow 與 throttleMinutes）。
        /// </summary>
        /// <param name="localNow">建立結果時間參照點。</param>
        /// <param name="throttleMinutes">Windows 節流分鐘數。</param>
        public static RestorePointResult TranslateCreateRestorePointOutcome(
            uint? returnValue,
            bool sequenceAdvanced,
            DateTime? latestExistingLocal,
            Exception ex,
            DateTime localNow,
            int throttleMinutes)
        {
            var result = new RestorePointResult();

            // Exceptions are decided before the return code. UnauthorizedAccessException and WMI
            // AccessDenied map to ACCESS_DENIED, InvalidClass, InvalidNamespace and NotFound map
            // to DISABLED_OR_UNSUPPORTED, and anything else becomes ERROR carrying the exception
            // message.
            if (ex != null)
            {
                if (ex is UnauthorizedAccessException)
                {
                    result.Success = false;
                    result.OutcomeCode = "ACCESS_DENIED";
                    result.Message = "建立 Windows 系統還原點需要系統管理員權限，請授權管理員身分後重試。";
                    return result;
                }
                var mgmtEx = ex as ManagementException;
                if (mgmtEx != null)
                {
                    if (mgmtEx.ErrorCode == ManagementStatus.AccessDenied)
                    {
                        result.Success = false;
                        result.OutcomeCode = "ACCESS_DENIED";
                        result.Message = "建立 Windows 系統還原點被系統拒絕存取，請以系統管理員身分重試。";
                        return result;
                    }
                    if (mgmtEx.ErrorCode == ManagementStatus.InvalidClass ||
                        mgmtEx.ErrorCode == ManagementStatus.InvalidNamespace ||
                        mgmtEx.ErrorCode == ManagementStatus.NotFound)
                    {
                        result.Success = false;
                        result.OutcomeCode = "DISABLED_OR_UNSUPPORTED";
                        result.Message = "此系統版本或 WMI 設定未啟用 Windows 系統還原元件（您仍可放心使用本軟體的 JSON 還原快照）。";
                        return result;
                    }
                }

                result.Success = false;
                result.OutcomeCode = "ERROR";
                result.Message = "建立 Windows 系統還原點時發生錯誤：" + ex.Message;
                return result;
            }

            // No return code and no exception means the outcome cannot be confirmed, so it is
            // reported as ERROR.
            if (!returnValue.HasValue)
            {
                result.Success = false;
                result.OutcomeCode = "ERROR";
                result.Message = "Windows 系統還原介面未回傳狀態碼，無法確認是否建立成功。";
                return result;
            }

            uint code = returnValue.Value;

            if (code == 0)
            {
                if (sequenceAdvanced)
                {
                    result.Success = true;
                    result.OutcomeCode = "CREATED";
                    result.Message = "✅ 已成功建立 Windows 系統還原點！您現在同時擁有「本機 JSON 快照」與「Windows 系統還原點」雙重安全網。";
                    return result;
                }

                // ReturnValue==0 但序號未遞增：區分已確認之 Windows 24 小時節流機制成功，或停用 / 被拒絕存取（不可僅憑 exit 0 宣告成功）
                if (latestExistingLocal.HasValue && throttleMinutes > 0)
                {
                    // Age of the newest point in minutes. With a 1440 throttle, a point 300
                    // minutes old is THROTTLED_24H, one 1500 minutes old is CREATED_UNVERIFIED,
                    // and a point up to 5 minutes in the future is still accepted.
                    double minutesAgo = (localNow - latestExistingLocal.Value).TotalMinutes;
                    // 5 分鐘保險邊際，處理時間戳前後對齊與時鐘抖動
                    if (minutesAgo >= -5 && minutesAgo <= throttleMinutes)
                    {
                        result.Success = true;
                        result.OutcomeCode = "THROTTLED_24H";
                        result.Message = string.Format(CultureInfo.InvariantCulture, "ℹ️ Windows 內建 24 小時保護節流機制：{0} 分鐘內已建立過系統還原點，因此系統自動沿用現有還原點（最近一次還原點時間：{1}；本軟體絕不竄改您的 Windows 原廠節流政策）。", throttleMinutes, latestExistingLocal.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                        return result;
                    }
                }

                // Code 0 is not reported as success when there is no new point and the point has
                // no timestamp, the throttle is 0, or the point lies outside the window.
                result.Success = false;
                result.OutcomeCode = "CREATED_UNVERIFIED";
                result.Message = "⚠️ Windows 系統還原介面雖回傳完成碼 (0)，但未偵測到任何新增的系統還原點（可能因 C 槽「系統保護」尚未開啟或環境受限）。建議至 Windows「系統內容 → 系統保護」開啟 C 槽保護；您仍可放心使用本軟體的本機 JSON 還原快照。";
                return result;
            }

            // Only 1058 maps to DISABLED_OR_UNSUPPORTED and only 5 to ACCESS_DENIED. Code 112 and
            // every other non-zero code become ERROR, and the final case echoes the raw code.
            if (code == 1058)
            {
                result.Success = false;
                result.OutcomeCode = "DISABLED_OR_UNSUPPORTED";
                result.Message = "Windows 系統保護功能（System Protection / VSS）目前處於關閉狀態。如需建立系統還原點，請至 Windows「設定 → 系統 → 系統保護」開啟 C 槽保護。";
                return result;
            }

            if (code == 5)
            {
                result.Success = false;
                result.OutcomeCode = "ACCESS_DENIED";
                result.Message = "需要系統管理員權限才能建立 Windows 系統還原點（錯誤碼 5）。";
                return result;
            }

            if (code == 112)
            {
                result.Success = false;
                result.OutcomeCode = "ERROR";
                result.Message = "C 槽磁碟空間不足，無法建立 Windows 系統還原點（錯誤碼 112）。建議先執行垃圾清理釋放空間。";
                return result;
            }

            result.Success = false;
            result.OutcomeCode = "ERROR";
            result.Message = string.Format("建立 Windows 系統還原點未成功（Windows 錯誤碼 {0}）。請確認已開啟 C 槽系統保護且磁碟空間充足。", code);
            return result;
        }

        /// <summary>
        /// 透過 WMI（root\default.SystemRestore）查詢目前系統中最新的還原點序號與建立時間（本機時間）。
        /// 此操作為唯讀，不會建立 / 變更任何還原點。
        /// </summary>
        private static void TryQueryLatestRestorePoint(out uint maxSequence, out DateTime? latestLocal)
        {
            // The defaults mean no restore point is known. Every failure, including a connect
            // timeout, is swallowed and leaves these values.
            maxSequence = 0;
            latestLocal = null;

            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\default");
                scope.Options.Timeout = TimeSpan.FromSeconds(DefaultWmiTimeoutSeconds);
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT SequenceNumber, CreationTime FROM SystemRestore");
                EnumerationOptions opts = new EnumerationOptions();
                opts.Timeout = TimeSpan.FromSeconds(DefaultWmiTimeoutSeconds);
                // Results are enumerated semisynchronously, bounded by the same timeout as the
                // connection.
                opts.ReturnImmediately = true;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, opts))
                {
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (ManagementBaseObject o in results)
                        {
                            using (ManagementBaseObject mgmt = o)
                            {
                                object seqObj = o["SequenceNumber"];
                                // Rows without a sequence number are skipped.
                                if (seqObj == null) continue;
                                uint seqVal = Convert.ToUInt32(seqObj);
                                // The time is taken from the row with the highest sequence number,
                                // not from the newest timestamp. The >= comparison lets a first
                                // row numbered 0 still set its time.
                                if (seqVal >= maxSequence)
                                {
                                    maxSequence = seqVal;
                                    object timeObj = o["CreationTime"];
                                    if (timeObj != null)
                                    {
                                        try
                                        {
                                            // CreationTime is WMI datetime text converted by
                                            // ManagementDateTimeConverter. A value that fails to
                                            // parse leaves latestLocal unchanged.
                                            latestLocal = ManagementDateTimeConverter.ToDateTime(timeObj.ToString());
                                        }
                                        catch
                                        {
                                            // 無法解析則略過時間，僅保留序號
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // best-effort：查詢失敗視為無還原點資訊（回退路徑）
            }
        }
    }
}
