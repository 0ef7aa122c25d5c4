/*
 * Runs privileged maintenance operations either in-process, when the current process is already an
 * administrator, or in a copy of its own executable relaunched with the runas verb and an
 * --elevated-exec argument. The parent and the copy exchange a request JSON, a response JSON and
 * an optional progress log, all in one per-user ipc folder and tied together by one GUID. The
 * elevated copy enters through ExecuteElevatedWorker, which re-checks every path from the request
 * before calling ExecuteOperationCore. ExecuteOperationCore re-checks the licence and then
 * dispatches to the fix, junk, restore, deep-repair and restore-point services. While it waits,
 * the parent reads the progress log by byte offset and passes each finished line to a callback.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using PelviMex.Core.Engine;
using PelviMex.Core.Licensing;
using PelviMex.Core.Safety;
using PelviMex.Core.SystemUtil;

namespace PelviMex.Core.SystemUtil
{
    /// <summary>
    /// Pro 功能系統管理員（UAC runas）權限提升與 IPC 結果交換服務。
    /// </summary>
    public static class ElevationService
    {
        /// <summary>
        /// Checks the current Windows identity for the built-in Administrators role. Any exception
        /// yields false, so a caller falls back to launching an elevated copy rather than failing
        /// outright.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    if (identity == null)
                    {
                        return false;
                    }
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses LocalApplicationData as the base, or the temp directory when that folder path comes
        /// back empty. Both ipc helpers build their paths from this root.
        /// </summary>
        public static string GetAppDataRoot()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(baseDir))
            {
                baseDir = System.IO.Path.GetTempPath();
            }
            return System.IO.Path.Combine(baseDir, "PelviMex");
        }

        /// <summary>
        /// Creates the ipc subfolder on first use. Creation errors are not caught here and reach
        /// the caller.
        /// </summary>
        public static string GetIpcDirectory()
        {
            string dir = System.IO.Path.Combine(GetAppDataRoot(), "ipc");
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// 清理超過 24 小時的孤兒 IPC 請求與結果暫存檔，防止磁碟佔用。
        /// </summary>
        public static void CleanupStaleIpcFiles()
        {
            // Builds the ipc path directly instead of calling GetIpcDirectory, so cleanup never
            // creates the folder. It returns early when the folder is missing or is itself a
            // reparse point.
            try
            {
                string ipcDir = System.IO.Path.Combine(GetAppDataRoot(), "ipc");
                if (!System.IO.Directory.Exists(ipcDir) || PelviMex.Core.Safety.SafePathGuard.IsReparsePoint(ipcDir))
                {
                    return;
                }

                // Ages are measured against last write time in UTC. For example, a run at 12:00
                // UTC deletes files last written before 12:00 UTC on the previous day.
                DateTime cutoffTime = DateTime.UtcNow.AddHours(-24);
                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(ipcDir);
                foreach (System.IO.FileInfo file in dirInfo.EnumerateFiles())
                {
                    try
                    {
                        // Files that are reparse points are skipped, so a delete never acts
                        // through a link.
                        if ((file.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                        {
                            continue;
                        }
                        if (file.LastWriteTimeUtc < cutoffTime)
                        {
                            // The try block is per file, so one locked or inaccessible file does
                            // not stop the rest of the loop.
                            file.Delete();
                        }
                    }
                    catch
                    {
                        // 略過鎖定或存取失敗的檔案
                    }
                }
            }
            catch
            {
                // 清理失敗靜默處理
            }
        }

        /// <summary>
        /// 依深度修復動作類型決定提權子程序等待逾時（掃描／全映像修復可長達 10 分鐘以上）。
        /// </summary>
        public static int GetElevatedWaitTimeoutMs(ElevatedOperationRequest request)
        {
            // Only three DeepRepair actions get a longer limit. Every other operation gets 300000
            // ms, and so do other repair actions such as RepairNetwork. The value feeds both the
            // wait loop and the timeout message, which shows whole minutes: 2100000 / 60000 = 35.
            if (request != null && string.Equals(request.OperationType, "DeepRepair", StringComparison.OrdinalIgnoreCase))
            {
                // A null action is treated as empty and is trimmed first, so " SfcScan " still
                // matches, case-insensitively.
                string action = (request.DeepRepairAction ?? string.Empty).Trim();
                if (string.Equals(action, "DismRestoreHealth", StringComparison.OrdinalIgnoreCase))
                {
                    return 2100000; // 35 分鐘
                }
                if (string.Equals(action, "SfcScan", StringComparison.OrdinalIgnoreCase))
                {
                    return 1500000; // 25 分鐘
                }
                if (string.Equals(action, "ChkdskScan", StringComparison.OrdinalIgnoreCase))
                {
                    return 1200000; // 20 分鐘
                }
            }
            return 300000; // 5 分鐘
        }

        /// <summary>
        /// 啟動提權的工作程序並透過 JSON IPC 傳遞請求與結果。
        /// </summary>
        public static ElevatedOperationResponse RunElevatedOperation(ElevatedOperationRequest request)
        {
            // With no callback, no progress log path is assigned and the parent uses a single
            // timed wait instead of polling.
            return RunElevatedOperation(request, null);
        }

        /// <summary>
        /// 啟動提權工作程序，並（若指定日誌路徑）於等待中輪詢 IPC 進度日誌，回呼 UI 即時顯示步驟。
        /// </summary>
        public static ElevatedOperationResponse RunElevatedOperation(ElevatedOperationRequest request, Action<string> onProgressLine)
        {
            // A null request is refused before any files or processes are involved.
            if (request == null)
            {
                return new ElevatedOperationResponse { Success = false, Message = "無效的權限操作請求。" };
            }

            // 確保 IPC 傳遞的請求包含授權 Token 與備份目錄
            if (string.IsNullOrEmpty(request.BackupDir))
            {
                // The backup directory is filled in before the request is serialized. The elevated
                // copy then validates and uses the same directory, and a snapshot path must fall
                // inside it.
                request.BackupDir = BackupRestoreService.GetDefaultBackupDir();
            }
            if (string.IsNullOrWhiteSpace(request.LicenseToken))
            {
                // The raw licence token goes along with the request because ExecuteOperationCore
                // verifies the licence again on the elevated side and has no other source for it.
                request.LicenseToken = LicenseService.Default.GetRawLicenseToken();
            }

            // 若本來就在 Administrator 身分中，則直接同步執行 core 執行
            if (IsAdministrator())
            {
                // When already elevated, nothing is written to disk. The callback receives
                // progress directly from ExecuteOperationCore.
                return ExecuteOperationCore(request, onProgressLine);
            }

            // This call sits outside the try block, so an error while creating the ipc folder
            // leaves this method as an exception instead of a failed response.
            string ipcDir = GetIpcDirectory();
            // The "N" format gives 32 hex digits with no hyphens. The same id names the req_, res_
            // and log_ files, which keeps them together in one directory, as
            // ValidateElevatedWorkerPaths requires.
            string ipcId = Guid.NewGuid().ToString("N");
            string requestFilePath = System.IO.Path.Combine(ipcDir, "req_" + ipcId + ".json");
            string responseFilePath = System.IO.Path.Combine(ipcDir, "res_" + ipcId + ".json");

            // A log path is assigned only when a callback exists. The empty string otherwise
            // counts as "no log" in the worker's IsNullOrWhiteSpace checks.
            string progressLogPath = onProgressLine != null
                ? System.IO.Path.Combine(ipcDir, "log_" + ipcId + ".log")
                : string.Empty;

            // Both paths must be set on the request before it is written, because the request file
            // is the elevated copy's only source for where to report.
            request.ResponseFilePath = responseFilePath;
            request.ProgressLogFilePath = progressLogPath;

            try
            {
                // The request file must exist before launch, since the command line carries only
                // its path.
                JsonHelper.WriteJsonFileAtomic(requestFilePath, request);

                // Uses the entry assembly's location, or the main module's file name when there is
                // no entry assembly. Either way the elevated copy is this same executable.
                string assemblyPath = System.Reflection.Assembly.GetEntryAssembly() != null
                    ? System.Reflection.Assembly.GetEntryAssembly().Location
                    : System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

                // A missing executable is reported as a failed response rather than left to fail
                // inside Process.Start.
                if (string.IsNullOrWhiteSpace(assemblyPath) || !System.IO.File.Exists(assemblyPath))
                {
                    return new ElevatedOperationResponse
                    {
                        Success = false,
                        Message = "找不到本程式的原始執行檔，無法提權執行。常見原因：1. 被防毒軟體（如 Kaspersky 等）誤隔離；2. 開啟期間移動／更名了檔案；3. 直接從壓縮檔執行未先解壓縮。請確認檔案位置（或加入防毒信任區）後重新開啟本軟體。"
                    };
                }

                // The runas verb only works with UseShellExecute set to true. The request path is
                // quoted so that spaces in the profile folder stay in one argument.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = assemblyPath,
                    Arguments = string.Format("--elevated-exec \"{0}\"", requestFilePath),
                    UseShellExecute = true,
                    Verb = "runas"
                };

                int waitTimeoutMs = GetElevatedWaitTimeoutMs(request);
                bool elevatedOperationTimedOut = false;

                // Process.Start may return null under shell execution. In that case there is no
                // wait, and control falls through to the response-file check.
                using (System.Diagnostics.Process elevatedProc = System.Diagnostics.Process.Start(startInfo))
                {
                    if (elevatedProc != null)
                    {
                        // The stopwatch measures total time across all 400 ms polls, so the limit
                        // covers the whole wait and not each poll.
                        System.Diagnostics.Stopwatch waitWatch = System.Diagnostics.Stopwatch.StartNew();
                        if (onProgressLine != null && !string.IsNullOrEmpty(progressLogPath))
                        {
                            long logReadOffset = 0;
                            // Each poll reads only complete lines. The timeout is checked after
                            // reading, so the kill happens at most about one poll interval after
                            // the limit.
                            while (!elevatedProc.WaitForExit(400))
                            {
                                DrainProgressLogLines(progressLogPath, ref logReadOffset, false, onProgressLine);
                                if (waitWatch.ElapsedMilliseconds >= waitTimeoutMs)
                                {
                                    elevatedOperationTimedOut = true;
                                    try
                                    {
                                        elevatedProc.Kill();
                                    }
                                    catch
                                    {
                                        // ignore kill errors
                                    }
                                    break;
                                }
                            }
                            if (!elevatedOperationTimedOut)
                            {
                                // Reached only after the timed wait has already reported exit. The
                                // untimed wait here finishes the normal exit.
                                elevatedProc.WaitForExit();
                            }
                            // The final read runs even after a timeout kill. It also passes on an
                            // unterminated last line that the polling reads held back.
                            DrainAllRemainingProgressLogLines(progressLogPath, ref logReadOffset, onProgressLine);
                        }
                        else if (!elevatedProc.WaitForExit(waitTimeoutMs))
                        {
                            elevatedOperationTimedOut = true;
                            try
                            {
                                elevatedProc.Kill();
                            }
                            catch
                            {
                                // ignore kill errors
                            }
                        }
                    }
                }

                // A timeout takes precedence over any response file that might exist. With the
                // default limit, 300000 / 60000 gives "5" minutes in the message.
                if (elevatedOperationTimedOut)
                {
                    return new ElevatedOperationResponse
                    {
                        Success = false,
                        ResultCategory = "Warning",
                        Message = string.Format("系統管理員提權作業超過 {0} 分鐘逾時已中止，請檢查系統狀態後再試。", waitTimeoutMs / 60000)
                    };
                }

                // A file that deserializes to null is turned into a failure response, so callers
                // never receive null.
                if (System.IO.File.Exists(responseFilePath))
                {
                    ElevatedOperationResponse response = JsonHelper.ReadJsonFile<ElevatedOperationResponse>(responseFilePath);
                    return response ?? new ElevatedOperationResponse { Success = false, Message = "提權子程序未回傳有效結果。" };
                }

                // Reached when the worker exits without writing a response. This happens with
                // codes 2, 3 and 5, which return before the response path is known, or when
                // Process.Start returned null.
                return new ElevatedOperationResponse { Success = false, Message = "提權作業已結束，但找不到回傳結果檔。" };
            }
            catch (System.ComponentModel.Win32Exception winEx)
            {
                // Error 1223 is treated as the user declining the elevation prompt. It sets
                // CancelledByUser, and the message states that nothing was changed.
                if (winEx.NativeErrorCode == 1223)
                {
                    return new ElevatedOperationResponse { Success = false, CancelledByUser = true, Message = "您已取消系統管理員授權，未對電腦進行任何系統變更。" };
                }
                // Error 2 is reported as the executable not being found, and gets its own message.
                if (winEx.NativeErrorCode == 2)
                {
                    return new ElevatedOperationResponse
                    {
                        Success = false,
                        Message = "無法啟動系統管理員權限程序（錯誤碼 2：找不到原始執行檔）。常見原因：1. 被防毒軟體（如 Kaspersky 等）隔離或封鎖；2. 從網路磁碟機或未解壓縮的壓縮檔執行；3. 開啟期間移動或更名了檔案。請將本程式複製到本機桌面／C 槽（必要時加入防毒信任區）後重新執行。"
                    };
                }
                return new ElevatedOperationResponse { Success = false, Message = string.Format("無法啟動系統管理員權限程序（錯誤碼 {0}）：{1}", winEx.NativeErrorCode, winEx.Message) };
            }
            catch (Exception ex)
            {
                return new ElevatedOperationResponse { Success = false, Message = string.Format("執行系統管理員作業失敗：{0}", ex.Message) };
            }
            finally
            {
                // The finally block removes all three ipc files on every exit path, early returns
                // included. An empty log path is ignored by TryDeleteQuiet.
                TryDeleteQuiet(requestFilePath);
                TryDeleteQuiet(responseFilePath);
                TryDeleteQuiet(progressLogPath);
            }
        }

        /// <summary>
        /// 驗證 elevated worker 的 IPC 路徑（防止子程序被傳入惡意 UNC／裝置路徑或逸出本機 ipc 目錄）。
        /// </summary>
        public static bool ValidateElevatedWorkerPaths(
            string requestJsonPath,
            string responseFilePath,
            string backupDir,
            out string error)
        {
            // Passes null for the log and snapshot paths. Null makes the corresponding checks
            // below skip entirely.
            return ValidateElevatedWorkerPaths(requestJsonPath, responseFilePath, backupDir, null, null, out error);
        }

        public static bool ValidateElevatedWorkerPaths(
            string requestJsonPath,
            string responseFilePath,
            string backupDir,
            string progressLogPath,
            out string error)
        {
            // Passes null for the snapshot path, which skips the snapshot checks.
            return ValidateElevatedWorkerPaths(requestJsonPath, responseFilePath, backupDir, progressLogPath, null, out error);
        }

        public static bool ValidateElevatedWorkerPaths(
            string requestJsonPath,
            string responseFilePath,
            string backupDir,
            string progressLogPath,
            string snapshotFilePath,
            out string error)
        {
            // Checks run in order, and the first failure sets the error text and returns false.
            // The request and response paths are required. The backup, log and snapshot paths are
            // checked only when present.
            error = string.Empty;

            string requestPath = SafePathGuard.NormalizeFullPath(requestJsonPath);
            if (string.IsNullOrEmpty(requestPath) || !requestPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                error = "無效的 IPC 請求檔路徑";
                return false;
            }

            if (SafePathGuard.IsInHardDeniedIpcPath(requestPath) || SafePathGuard.HasReparsePointInHierarchy(requestPath))
            {
                error = "IPC 請求檔位於禁止目錄或符號連結路徑";
                return false;
            }

            string requestDir = System.IO.Path.GetDirectoryName(requestPath);
            if (string.IsNullOrEmpty(requestDir))
            {
                error = "無法解析 IPC 請求目錄";
                return false;
            }

            // Unlike the other optional paths, a missing response path is an error, because the
            // worker would have nowhere to report.
            if (string.IsNullOrWhiteSpace(responseFilePath))
            {
                error = "缺少 IPC 回應檔路徑";
                return false;
            }

            string responsePath = SafePathGuard.NormalizeFullPath(responseFilePath);
            if (string.IsNullOrEmpty(responsePath) || !responsePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                error = "IPC 回應檔必須為有效 .json 路徑";
                return false;
            }

            if (SafePathGuard.IsInHardDeniedIpcPath(responsePath) || SafePathGuard.HasReparsePointInHierarchy(responsePath))
            {
                error = "IPC 回應檔位於禁止目錄或符號連結路徑";
                return false;
            }

            // Directory equality ignores case and trailing backslashes. For example,
            // ...\ipc\res_x.json and ...\ipc\req_x.json both yield ...\ipc and pass.
            string responseDir = System.IO.Path.GetDirectoryName(responsePath);
            if (string.IsNullOrEmpty(responseDir) ||
                !string.Equals(
                    responseDir.TrimEnd('\\'),
                    requestDir.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                error = "IPC 回應檔必須與請求檔位於同一目錄";
                return false;
            }

            string normalizedBackupDir = string.Empty;
            if (!string.IsNullOrWhiteSpace(backupDir))
            {
                // The UNC and device check runs on the raw string before normalization, so the
                // form written in the request is judged as given.
                if (SafePathGuard.IsExtendedOrUncPath(backupDir))
                {
                    error = "備份目錄不允許使用 UNC 或裝置路徑";
                    return false;
                }

                normalizedBackupDir = SafePathGuard.NormalizeFullPath(backupDir);
                if (string.IsNullOrEmpty(normalizedBackupDir)
                    || SafePathGuard.IsInHardDeniedIpcPath(normalizedBackupDir)
                    || SafePathGuard.HasReparsePointInHierarchy(normalizedBackupDir))
                {
                    error = "備份目錄位於受保護路徑或符號連結路徑";
                    return false;
                }
            }

            // The progress log must end in .log and must sit in the same directory as the request,
            // like the response file.
            if (!string.IsNullOrWhiteSpace(progressLogPath))
            {
                if (SafePathGuard.IsExtendedOrUncPath(progressLogPath))
                {
                    error = "IPC 進度紀錄檔不允許使用 UNC 或裝置路徑";
                    return false;
                }

                string logPath = SafePathGuard.NormalizeFullPath(progressLogPath);
                if (string.IsNullOrEmpty(logPath) ||
                    !logPath.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                {
                    error = "IPC 進度紀錄檔必須為有效 .log 路徑";
                    return false;
                }

                if (SafePathGuard.IsInHardDeniedIpcPath(logPath) || SafePathGuard.HasReparsePointInHierarchy(logPath))
                {
                    error = "IPC 進度紀錄檔位於禁止目錄或符號連結路徑";
                    return false;
                }

                string logDir = System.IO.Path.GetDirectoryName(logPath);
                if (string.IsNullOrEmpty(logDir) ||
                    !string.Equals(
                        logDir.TrimEnd('\\'),
                        requestDir.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    error = "IPC 進度紀錄檔必須與請求檔位於同一目錄";
                    return false;
                }
            }

            // A snapshot path must be a .json file under the backup root.
            if (!string.IsNullOrWhiteSpace(snapshotFilePath))
            {
                if (SafePathGuard.IsExtendedOrUncPath(snapshotFilePath))
                {
                    error = "還原快照檔不允許使用 UNC 或裝置路徑";
                    return false;
                }

                string snapshotPath = SafePathGuard.NormalizeFullPath(snapshotFilePath);
                if (string.IsNullOrEmpty(snapshotPath) ||
                    !snapshotPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    error = "還原快照檔必須為有效 .json 路徑";
                    return false;
                }

                if (SafePathGuard.IsInHardDeniedIpcPath(snapshotPath)
                    || SafePathGuard.HasReparsePointInHierarchy(snapshotPath))
                {
                    error = "還原快照檔位於禁止目錄或符號連結路徑";
                    return false;
                }

                // The backup root is the checked directory from the request. When the request has
                // none, the default backup directory is used, normalized the same way.
                string snapshotUnderBackup = !string.IsNullOrEmpty(normalizedBackupDir)
                    ? normalizedBackupDir
                    : SafePathGuard.NormalizeFullPath(BackupRestoreService.GetDefaultBackupDir());
                if (string.IsNullOrEmpty(snapshotUnderBackup)
                    || !SafePathGuard.IsSubPathOf(snapshotPath, snapshotUnderBackup))
                {
                    error = "還原快照檔必須位於合法備份目錄內";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 於提權子程序中（以 Administrator 權限）執行操作請求，並將結果儲存至 IPC JSON。
        /// </summary>
        public static int ExecuteElevatedWorker(string requestJsonPath)
        {
            // Exit codes: 0 success, 1 operation failed, 2 unusable request path, 3 unreadable
            // request, 4 response write failed, 5 path validation failed. A response file is
            // written only once responsePath is set, which happens after validation passes.
            ElevatedOperationResponse response = new ElevatedOperationResponse();
            string responsePath = string.Empty;

            try
            {
                string normalizedRequest = SafePathGuard.NormalizeFullPath(requestJsonPath);
                if (string.IsNullOrWhiteSpace(normalizedRequest) ||
                    !System.IO.File.Exists(normalizedRequest) ||
                    SafePathGuard.IsInHardDeniedIpcPath(normalizedRequest) ||
                    SafePathGuard.HasReparsePointInHierarchy(normalizedRequest))
                {
                    // No response file exists yet at this point, so the parent sees only a missing
                    // result.
                    return 2;
                }

                ElevatedOperationRequest request = JsonHelper.ReadJsonFile<ElevatedOperationRequest>(normalizedRequest);
                if (request == null)
                {
                    return 3;
                }

                // The full path check runs before any request value is used. A failure returns 5
                // without writing a response.
                string ipcErr;
                if (!ValidateElevatedWorkerPaths(
                        normalizedRequest,
                        request.ResponseFilePath,
                        request.BackupDir,
                        request.ProgressLogFilePath,
                        request.SnapshotFilePath,
                        out ipcErr))
                {
                    return 5;
                }

                // The normalized forms replace the request values, so ExecuteOperationCore works
                // with exactly the paths that passed validation.
                responsePath = SafePathGuard.NormalizeFullPath(request.ResponseFilePath);
                if (!string.IsNullOrWhiteSpace(request.BackupDir))
                {
                    request.BackupDir = SafePathGuard.NormalizeFullPath(request.BackupDir);
                }
                if (!string.IsNullOrWhiteSpace(request.ProgressLogFilePath))
                {
                    request.ProgressLogFilePath = SafePathGuard.NormalizeFullPath(request.ProgressLogFilePath);
                }
                if (!string.IsNullOrWhiteSpace(request.SnapshotFilePath))
                {
                    request.SnapshotFilePath = SafePathGuard.NormalizeFullPath(request.SnapshotFilePath);
                }

                // No callback is passed here. In the worker, progress reaches the parent only
                // through the log file.
                response = ExecuteOperationCore(request);
            }
            catch (Exception ex)
            {
                // An exception thrown after validation still produces a failure response, because
                // responsePath is already set and the write below goes ahead.
                response.Success = false;
                response.Message = "提權工作程序發生例外：" + ex.Message;
            }

            if (!string.IsNullOrEmpty(responsePath))
            {
                try
                {
                    JsonHelper.WriteJsonFileAtomic(responsePath, response);
                }
                catch
                {
                    return 4; // 回應檔寫入失敗
                }
            }

            // Reaching this point after a successful write, the exit code mirrors Success.
            return response.Success ? 0 : 1;
        }

        /// <summary>
        /// 後端授權校驗：依操作類型判斷是否為專業版功能，需要時以授權 Token 驗證專業版授權。
        /// 勿在後端僅憑記憶體內旗標放行高風險操作。
        /// </summary>
        public static bool ValidateOperationLicense(
            ElevatedOperationRequest req,
            string publicKeyXml,
            string machineCode,
            DateTime utcNow,
            out string denyReason)
        {
            // Sorts the operation type into free or paid. Unknown types and unknown deep-repair
            // actions are denied outright. Free operations return true without looking at the
            // token.
            denyReason = string.Empty;

            if (req == null)
            {
                denyReason = "無效的操作請求。";
                return false;
            }

            bool requiresPro = false;
            string featureName = "專業版功能";

            if (string.Equals(req.OperationType, "ApplyFixes", StringComparison.OrdinalIgnoreCase))
            {
                requiresPro = true;
                featureName = "一鍵穩定與開機修復";
            }
            else if (string.Equals(req.OperationType, "OneClickSafeFix", StringComparison.OrdinalIgnoreCase))
            {
                requiresPro = true;
                featureName = "一鍵安全全套修復";
            }
            else if (string.Equals(req.OperationType, "RestoreSnapshot", StringComparison.OrdinalIgnoreCase))
            {
                // Snapshot restore is free, so a restore can run without a valid token.
                requiresPro = false;
                featureName = "安心還原中心";
            }
            else if (string.Equals(req.OperationType, "CreateSystemRestorePoint", StringComparison.OrdinalIgnoreCase))
            {
                requiresPro = true;
                featureName = "建立 Windows 系統還原點";
            }
            else if (string.Equals(req.OperationType, "DeepRepair", StringComparison.OrdinalIgnoreCase))
            {
                // Four deep-repair actions need the paid licence. RebootToWinRE and ChkdskScan are
                // free. Any other action, including an empty one, is denied with the action named
                // in the reason.
                string repairAction = (req.DeepRepairAction ?? string.Empty).Trim();
                if (string.Equals(repairAction, "SfcScan", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(repairAction, "DismRestoreHealth", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(repairAction, "ResetWindowsUpdate", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(repairAction, "RepairNetwork", StringComparison.OrdinalIgnoreCase))
                {
                    requiresPro = true;
                    featureName = "深度系統與網路修復";
                }
                else if (string.Equals(repairAction, "RebootToWinRE", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(repairAction, "ChkdskScan", StringComparison.OrdinalIgnoreCase))
                {
                    requiresPro = false;
                }
                else
                {
                    denyReason = "不支援或未授權的深度修復操作：" + repairAction;
                    return false;
                }
            }
            else if (string.Equals(req.OperationType, "CleanJunk", StringComparison.OrdinalIgnoreCase))
            {
                // One category that IsJunkCategoryFree rejects makes the whole request paid. A
                // null or empty list stays free.
                if (req.JunkCategoryIds != null)
                {
                    for (int i = 0; i < req.JunkCategoryIds.Count; i++)
                    {
                        if (!LicenseService.IsJunkCategoryFree(req.JunkCategoryIds[i]))
                        {
                            requiresPro = true;
                            featureName = "深度垃圾清理（瀏覽器／LINE／Discord／Teams／顯卡快取／錯誤傾印／更新快取）";
                            break;
                        }
                    }
                }
            }
            else
            {
                denyReason = "不支援的提權操作類型：" + req.OperationType;
                return false;
            }

            if (!requiresPro)
            {
                return true;
            }

            // The token must both verify against the key, machine code and time, and carry the
            // paid tier. The verifier's status message is embedded in the deny reason.
            LicenseValidationResult validation = LicenseTokenCodec.VerifyToken(req.LicenseToken, publicKeyXml, machineCode, utcNow);
            if (!validation.IsValid || !validation.IsPro)
            {
                denyReason = string.Format("「{0}」為專業版授權功能，後端授權驗證未通過：{1}", featureName, validation.StatusMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 於系統管理員權限下執行核心操作邏輯（Worker / 或全域 Already-Admin）。
        /// </summary>
        public static ElevatedOperationResponse ExecuteOperationCore(ElevatedOperationRequest request)
        {
            // Passes no callback, as the worker does, so deep-repair progress goes only to the log
            // file.
            return ExecuteOperationCore(request, null);
        }

        /// <summary>
        /// 於系統管理員權限下執行核心操作；可選即時進度回呼（已提權 UAC 背景層亦會即時輸出）。
        /// </summary>
        public static ElevatedOperationResponse ExecuteOperationCore(ElevatedOperationRequest request, Action<string> onProgressLine)
        {
            // Passes no overrides, so the embedded key and this machine's code are used.
            return ExecuteOperationCore(request, onProgressLine, null, null);
        }

        public static ElevatedOperationResponse ExecuteOperationCore(
            ElevatedOperationRequest request,
            Action<string> onProgressLine,
            string publicKeyXmlOverride,
            string machineCodeOverride)
        {
            // Every operation type passes through the licence check first. Then exactly one branch
            // builds the response and returns.
            ElevatedOperationResponse response = new ElevatedOperationResponse();

            // 後端最高安全防護：於 Administrator 提權運行層再次驗證完整授權 Token
            string publicKeyXml = !string.IsNullOrWhiteSpace(publicKeyXmlOverride)
                ? publicKeyXmlOverride
                : "<RSAKeyValue><Modulus>sacYtbZ/MSH4hdtqbwA+4mViouUvY/Xwuc8hmLxULbWyAhHyoqn+8PMgRIWsY3CuaOr4uN9x+9jL84zuA1WaqLSbjXcTd7roTnOGf01ARWX3CSr+Zpic630f5XBoFA1iAe/TCtdl624TGWT+ZA0YDMqVUwevQ2Xs71GhauhTgExJvfciICgSZVuGrKEN9II6nZpiJI8nWbNJJ4vcXjvD89AjUEkKXg6sXwBPm7zEWseSpIGNzrtu9Hvw+wiWrV8M1ZzxLrpQQxjjEk40bCFGGE64g8pbRk7pIvnfAriu3jRVfKn8W+aF0JFFMuv8ziPR6cac8EL5O89lK9CH9iKS1Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            string machineCode = !string.IsNullOrWhiteSpace(machineCodeOverride)
                ? machineCodeOverride
                : MachineFingerprint.GetMachineCode();
            string licenseDenyReason;
            // The licence is checked before any service is constructed. A denial returns only the
            // reason, with no logs.
            if (!ValidateOperationLicense(request, publicKeyXml, machineCode, DateTime.UtcNow, out licenseDenyReason))
            {
                response.Success = false;
                response.Message = licenseDenyReason;
                return response;
            }

            // One backup service, rooted at the request's backup directory, serves both the fix
            // and restore branches.
            BackupRestoreService backupSvc = new BackupRestoreService(request.BackupDir);

            // ApplyFixes passes the item list through unfiltered and copies the executor's result
            // fields across.
            if (string.Equals(request.OperationType, "ApplyFixes", StringComparison.OrdinalIgnoreCase))
            {
                FixExecutorService fixExec = new FixExecutorService(backupSvc);
                FixExecutionResult result = fixExec.ExecuteSelectedItems(request.OptimizationItems);

                response.Success = result.Success;
                response.Message = result.Message;
                response.SnapshotId = result.SnapshotId;
                response.AppliedFixCount = result.AppliedItemCount;
                response.Logs = result.Logs;
                return response;
            }
            else if (string.Equals(request.OperationType, "OneClickSafeFix", StringComparison.OrdinalIgnoreCase))
            {
                // Items that are null, protected or already applied are dropped silently. Items
                // excluded from one-click runs, or with a risk level above low, are dropped with a
                // log line.
                List<PelviMex.Models.OptimizationItem> safeItems = new List<PelviMex.Models.OptimizationItem>();
                if (request.OptimizationItems != null)
                {
                    for (int i = 0; i < request.OptimizationItems.Count; i++)
                    {
                        PelviMex.Models.OptimizationItem item = request.OptimizationItems[i];
                        if (item != null && !item.IsProtected && !item.IsAlreadyApplied)
                        {
                            if (OneClickSafeFixPlanner.IsExcludedFromOneClick(item))
                            {
                                response.Logs.Add("[安全過濾] 一鍵安全全套修復已跳過需手動確認之排除項目：" + (item.Title ?? item.Id));
                                continue;
                            }

                            // 後端硬性二次驗證：僅允許 Low / Safe 風險項目
                            if (!OneClickSafeFixPlanner.IsSafeOrLowRisk(item.RiskLevel))
                            {
                                response.Logs.Add("[安全過濾] 一鍵安全全套修復已跳過非低風險項目：" + (item.Title ?? item.Id));
                                continue;
                            }

                            safeItems.Add(item);
                        }
                    }
                }

                bool fixPhaseNeedsAttention = false;
                string fixPhaseMessage = string.Empty;

                // The fix executor runs only when at least one item survived the filter.
                if (safeItems.Count > 0)
                {
                    FixExecutorService fixExec = new FixExecutorService(backupSvc);
                    FixExecutionResult fixResult = fixExec.ExecuteSelectedItems(safeItems);

                    response.SnapshotId = fixResult.SnapshotId ?? string.Empty;
                    response.AppliedFixCount = fixResult.AppliedItemCount;
                    if (fixResult.Logs != null)
                    {
                        response.Logs.AddRange(fixResult.Logs);
                    }

                    // A failure with no snapshot id ends the run here, and junk cleanup is
                    // skipped. A failure with a snapshot id continues and is reported later as a
                    // partial warning.
                    if (!fixResult.Success && string.IsNullOrEmpty(fixResult.SnapshotId))
                    {
                        response.Success = false;
                        response.Message = fixResult.Message;
                        return response;
                    }

                    if (!fixResult.Success)
                    {
                        fixPhaseNeedsAttention = true;
                        fixPhaseMessage = fixResult.Message;
                    }
                }

                // 批次安全暫存檔清理
                List<string> junkCategories = new List<string>();
                int skippedHighRiskJunkCategories = 0;
                if (request.JunkCategoryIds != null)
                {
                    for (int i = 0; i < request.JunkCategoryIds.Count; i++)
                    {
                        // Ids are trimmed and blanks ignored. The recycle bin, update cache and
                        // DNS cache ids, in either spelling, are refused for one-click runs and
                        // counted.
                        string categoryId = (request.JunkCategoryIds[i] ?? string.Empty).Trim();
                        if (string.IsNullOrEmpty(categoryId))
                        {
                            continue;
                        }

                        // 一鍵安全套裝排除資源回收筒、更新快取與 DNS 快取
                        if (string.Equals(categoryId, "RecycleBin", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(categoryId, "recycle_bin", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(categoryId, "WindowsUpdateCache", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(categoryId, "windows_update_cache", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(categoryId, "WindowsDnsCache", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(categoryId, "windows_dns_cache", StringComparison.OrdinalIgnoreCase))
                        {
                            skippedHighRiskJunkCategories++;
                            response.Logs.Add("[安全過濾] 一鍵安全全套修復已跳過非預設高風險分類：" + categoryId);
                            continue;
                        }

                        junkCategories.Add(categoryId);
                    }
                }

                // The totals stay zero when no categories remain, and the success message then
                // reports 0 files and "0 B".
                long junkBytesFreed = 0L;
                int junkFilesDeleted = 0;

                if (junkCategories.Count > 0)
                {
                    JunkCleanerService junkSvc = new JunkCleanerService();
                    List<PelviMex.Models.JunkCleanResult> junkResults = junkSvc.CleanByCategoryIds(junkCategories);
                    response.JunkResults = junkResults ?? new List<PelviMex.Models.JunkCleanResult>();

                    for (int i = 0; i < response.JunkResults.Count; i++)
                    {
                        junkBytesFreed += response.JunkResults[i].BytesFreed;
                        junkFilesDeleted += response.JunkResults[i].FilesDeleted;
                    }
                    response.Logs.Add(string.Format("[暫存清理] 系統區共刪除 {0} 個暫存檔，釋放 {1}。", junkFilesDeleted, FormatBytes(junkBytesFreed)));
                }

                // Outcome precedence: a fix-phase failure first. Then an error when nothing ran
                // and something was refused; for example, only "RecycleBin" with no items gives
                // Error. Otherwise success, even when nothing was requested.
                if (fixPhaseNeedsAttention)
                {
                    response.Success = false;
                    response.ResultCategory = "PartialWarning";
                    response.Message = fixPhaseMessage;
                }
                else if (safeItems.Count == 0 && junkCategories.Count == 0 && skippedHighRiskJunkCategories > 0)
                {
                    response.Success = false;
                    response.ResultCategory = "Error";
                    response.Message = "一鍵安全全套修復已拒絕非預設高風險分類（資源回收筒／Windows Update 快取／DNS 快取），未執行任何清理動作。";
                }
                else
                {
                    response.Success = true;
                    response.Message = string.Format("已完成系統級安全修復（套用 {0} 項優化，清理 {1} 個暫存檔、釋放 {2}）。", response.AppliedFixCount, junkFilesDeleted, FormatBytes(junkBytesFreed));
                }
                return response;
            }
            else if (string.Equals(request.OperationType, "RestoreSnapshot", StringComparison.OrdinalIgnoreCase))
            {
                PelviMex.Core.Engine.RestoreExecutionResult restoreResult;
                // "UserOnly" restores only the user part and "SystemOnly" only the system part.
                // Any other value, including null, restores the whole snapshot.
                if (string.Equals(request.RestoreScope, "UserOnly", StringComparison.OrdinalIgnoreCase))
                {
                    restoreResult = backupSvc.RestoreSnapshotScoped(request.SnapshotFilePath, true, false);
                }
                else if (string.Equals(request.RestoreScope, "SystemOnly", StringComparison.OrdinalIgnoreCase))
                {
                    restoreResult = backupSvc.RestoreSnapshotScoped(request.SnapshotFilePath, false, true);
                }
                else
                {
                    restoreResult = backupSvc.RestoreFromSnapshotFile(request.SnapshotFilePath);
                }

                response.Success = restoreResult.Success;
                response.Message = restoreResult.Message;
                response.Logs = restoreResult.Logs;
                return response;
            }
            else if (string.Equals(request.OperationType, "CleanJunk", StringComparison.OrdinalIgnoreCase))
            {
                // CleanJunk uses the request's category list as given. Success is always true, and
                // the per-category counts are summed for the message.
                JunkCleanerService junkCleaner = new JunkCleanerService();
                List<PelviMex.Models.JunkCleanResult> junkResults = junkCleaner.CleanByCategoryIds(request.JunkCategoryIds);

                response.JunkResults = junkResults;

                long totalBytes = 0;
                int totalFiles = 0;
                for (int i = 0; i < junkResults.Count; i++)
                {
                    totalBytes += junkResults[i].BytesFreed;
                    totalFiles += junkResults[i].FilesDeleted;
                }

                response.Success = true;
                response.Message = string.Format("清理完成，共刪除 {0} 個暫存檔，釋放 {1}。", totalFiles, FormatBytes(totalBytes));
                return response;
            }
            else if (string.Equals(request.OperationType, "DeepRepair", StringComparison.OrdinalIgnoreCase))
            {
                // The log path is checked again here, independently of
                // ValidateElevatedWorkerPaths. When it fails those checks, lines still reach the
                // callback but are not written to the file.
                string safeLogPath = string.Empty;
                if (!string.IsNullOrWhiteSpace(request.ProgressLogFilePath))
                {
                    string normalizedLogPath = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(request.ProgressLogFilePath);
                    if (!string.IsNullOrEmpty(normalizedLogPath) &&
                        normalizedLogPath.EndsWith(".log", StringComparison.OrdinalIgnoreCase) &&
                        !SafePathGuard.IsInHardDeniedIpcPath(normalizedLogPath) &&
                        !SafePathGuard.HasReparsePointInHierarchy(normalizedLogPath))
                    {
                        safeLogPath = normalizedLogPath;
                    }
                }

                // Blank lines are dropped. Each line is appended to the file before the callback
                // sees it, and callback exceptions are swallowed so the repair keeps running.
                Action<string> coreProgressSink = delegate(string line)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        return;
                    }
                    if (!string.IsNullOrEmpty(safeLogPath))
                    {
                        AppendProgressLogLine(safeLogPath, line);
                    }
                    if (onProgressLine != null)
                    {
                        try
                        {
                            onProgressLine(line);
                        }
                        catch
                        {
                            // 進度 UI 不可影響實際操作結果
                        }
                    }
                };

                // The repair service receives the action string unchanged; it was already vetted
                // by ValidateOperationLicense.
                PelviMex.Core.Engine.DeepRepairResult repairResult =
                    PelviMex.Core.Engine.DeepRepairService.ExecuteElevatedAction(request.DeepRepairAction, coreProgressSink);

                response.Success = repairResult.Success;
                response.Message = repairResult.SummaryMessage;
                response.RecommendReboot = repairResult.RecommendReboot;
                response.ResultCategory = repairResult.Category;
                response.Logs = repairResult.Logs;
                return response;
            }
            else if (string.Equals(request.OperationType, "CreateSystemRestorePoint", StringComparison.OrdinalIgnoreCase))
            {
                // The description is passed through unchanged, and the service's outcome code
                // becomes the response's ResultCategory.
                PelviMex.Core.Engine.RestorePointResult restorePointRes =
                    PelviMex.Core.Engine.SystemRestorePointService.CreateRestorePoint(request.RestorePointDescription);

                response.Success = restorePointRes.Success;
                response.Message = restorePointRes.Message;
                response.ResultCategory = restorePointRes.OutcomeCode;
                response.Logs = restorePointRes.Logs;
                return response;
            }

            // ValidateOperationLicense already rejects every type outside the handled set, so this
            // point is reached only if the two lists diverge.
            response.Success = false;
            response.Message = "不支援的提權操作類型：" + request.OperationType;
            return response;
        }

        /// <summary>
        /// BOM-less UTF-8 編碼器（IPC 進度日誌用；避免輸出含 BOM）。
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// Serializes appends within one process only. Another process writing the same file is not
        /// covered by this lock.
        /// </summary>
        private static readonly object ProgressFileLock = new object();

        /// <summary>
        /// 將呼叫端（提權子程序）的一行進度日誌追加寫入 IPC 日誌檔（以 <see cref="System.IO.FileShare.ReadWrite"/> 共享開啟，
        /// 讓 UI 輪詢端可同時讀取）。失敗一律靜默（進度顯示不可影響實際操作）。
        /// </summary>
        private static void AppendProgressLogLine(string logFilePath, string line)
        {
            // Skips a missing path or a null line; an empty line would still write a bare newline.
            if (string.IsNullOrEmpty(logFilePath) || line == null)
            {
                return;
            }

            try
            {
                // Each line ends with a single '\n', which is the byte the reader splits on. The
                // file is opened, written and flushed once per line so the polling parent sees
                // each line promptly, and ReadWrite sharing lets that reader keep the file open at
                // the same time.
                byte[] lineBytes = Utf8NoBom.GetBytes(line + "\n");
                lock (ProgressFileLock)
                {
                    using (System.IO.FileStream fs = new System.IO.FileStream(
                        logFilePath,
                        System.IO.FileMode.Append,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.ReadWrite))
                    {
                        fs.Write(lineBytes, 0, lineBytes.Length);
                        fs.Flush();
                    }
                }
            }
            catch
            {
                // 進度日誌寫入失敗不影響實際操作
            }
        }


        /// <summary>
        /// 逾時或 WaitForExit 結束後，再讀取進度日誌剩餘所有「已寫入之完整行」直到檔尾（含數 MB 輸出）。
        /// </summary>
        private static void DrainAllRemainingProgressLogLines(string logFilePath, ref long readOffset, Action<string> onProgressLine)
        {
            // The file length is taken once, so lines written later are not chased. Each pass
            // reads at most 1 MiB, and 256 passes cap the total. Example: with 3.5 MiB left, three
            // passes emit complete lines and the last pass emits the remaining 0.5 MiB, including
            // any unterminated tail.
            if (string.IsNullOrEmpty(logFilePath) || onProgressLine == null)
            {
                return;
            }

            try
            {
                if (!System.IO.File.Exists(logFilePath))
                {
                    return;
                }

                long fileLen = new System.IO.FileInfo(logFilePath).Length;
                int guard = 256;
                while (readOffset < fileLen && guard > 0)
                {
                    guard--;
                    long before = readOffset;
                    // An unterminated tail is emitted only when the unread part fits in one chunk.
                    // Otherwise the last line of a chunk could be a fragment of a longer line.
                    bool atEof = (fileLen - readOffset) <= 1048576L;
                    DrainProgressLogLines(logFilePath, ref readOffset, atEof, onProgressLine);
                    // When a 1 MiB window holds no newline, the offset would not move. The window
                    // is then read again with the tail included, so the loop can move on, and it
                    // stops if even that reads nothing.
                    if (readOffset <= before)
                    {
                        if (!atEof)
                        {
                            DrainProgressLogLines(logFilePath, ref readOffset, true, onProgressLine);
                        }
                        if (readOffset <= before)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // 進度日誌讀取失敗不影響實際操作
            }
        }

        /// <summary>
        /// 自 <paramref name="readOffset"/> 起讀取進度日誌新增的部分；<c>flushPartial</c> 時才輸出最後未斷行尾段。
        /// </summary>
        private static void DrainProgressLogLines(
            string logFilePath,
            ref long readOffset,
            bool flushPartial,
            Action<string> onProgressLine)
        {
            // Reads from readOffset to the current end, capped at 1 MiB, and advances the offset
            // past what it passes on. Without flushPartial, only complete lines are consumed.
            if (string.IsNullOrEmpty(logFilePath) || onProgressLine == null)
            {
                return;
            }

            try
            {
                if (!System.IO.File.Exists(logFilePath))
                {
                    return;
                }

                const int chunkMax = 1048576;
                byte[] chunk = null;
                int chunkLen = 0;

                using (System.IO.FileStream fs = new System.IO.FileStream(
                    logFilePath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite))
                {
                    // The length is read once after opening. Bytes appended afterwards are left
                    // for the next call.
                    long fileLen = fs.Length;
                    if (fileLen <= readOffset)
                    {
                        return;
                    }

                    long remaining = fileLen - readOffset;
                    // The 1 MiB cap bounds the buffer and keeps the int cast below within range.
                    if (remaining > chunkMax)
                    {
                        remaining = chunkMax;
                    }

                    fs.Seek(readOffset, System.IO.SeekOrigin.Begin);
                    chunk = new byte[(int)remaining];
                    // Only the n bytes actually read are examined, since Read may return fewer
                    // than requested.
                    int n = fs.Read(chunk, 0, chunk.Length);
                    if (n <= 0)
                    {
                        return;
                    }

                    if (flushPartial)
                    {
                        chunkLen = n;
                    }
                    else
                    {
                        // Searches backwards for the last '\n' so that a half-written line stays
                        // unread. Example: "ab\ncd" gives n = 5 and lastNl = 2, so chunkLen = 3;
                        // "ab" is emitted and "cd" is read again next time.
                        int lastNl = -1;
                        for (int i = n - 1; i >= 0; i--)
                        {
                            if (chunk[i] == (byte)'\n')
                            {
                                lastNl = i;
                                break;
                            }
                        }

                        // With no newline in the new data, nothing is consumed and the offset
                        // stays put.
                        if (lastNl < 0)
                        {
                            return;
                        }

                        chunkLen = lastNl + 1;
                    }

                    // The offset advances before any callback runs, so a throwing callback never
                    // causes the same lines to be passed on twice.
                    readOffset += chunkLen;
                }

                if (chunk != null && chunkLen > 0)
                {
                    // In the complete-line mode the cut falls just after a '\n' byte, which never
                    // occurs inside a multi-byte UTF-8 sequence, so characters are not split.
                    string chunkText = Utf8NoBom.GetString(chunk, 0, chunkLen);
                    // Splitting on '\n' leaves an empty last element after the final newline. That
                    // element, any blank line and a trailing '\r' from CRLF input are all dropped.
                    string[] lines = chunkText.Split(new[] { '\n' });
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string logicalLine = lines[i].TrimEnd('\r');
                        if (string.IsNullOrEmpty(logicalLine))
                        {
                            continue;
                        }

                        try
                        {
                            onProgressLine(logicalLine);
                        }
                        catch
                        {
                            // 進度 UI 失敗不影響後續讀取
                        }
                    }
                }
            }
            catch
            {
                // 進度日誌讀取失敗不影響實際操作
            }
        }

        /// <summary>
        /// Ignores null or empty paths and swallows delete errors, so cleanup in a finally block
        /// never throws.
        /// </summary>
        private static void TryDeleteQuiet(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
                // 刪除失敗為非關鍵
            }
        }

        /// <summary>
        /// Uses 1024-based units: below 1024 returns whole bytes, then KB and MB with one decimal
        /// and GB with two. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5368709120
        /// gives "5.00 GB", using the current culture's decimal separator.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024L) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024.0) return string.Format("{0:F1} KB", kb);
            double mb = kb / 1024.0;
            if (mb < 1024.0) return string.Format("{0:F1} MB", mb);
            return string.Format("{0:F2} GB", mb / 1024.0);
        }
    }
}
