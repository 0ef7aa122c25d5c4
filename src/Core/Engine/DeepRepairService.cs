/*
 * Runs built-in Windows repair and check tools as hidden child processes and turns each run into a
 * DeepRepairResult carrying Success, Category, SummaryMessage, RecommendReboot and the collected
 * log lines. Most runners follow one path: log a start banner, resolve the tool path, call
 * CommandRunner.RunHidden with a per-tool timeout and encoding, and pass each output chunk through
 * NormalizeToolOutput into EmitLog. The combined stdout and stderr then go to a Translate method,
 * which matches English and Chinese phrases before falling back to exit codes. The Windows Update
 * reset instead stops services, cleans the cache and restarts the services in a finally block.
 * Path locators return an empty string on any failed check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using PelviMex.Core.SystemUtil;
using PelviMex.Core.Safety;
using Microsoft.Win32;

namespace PelviMex.Core.Engine
{
    public static class DeepRepairService
    {
        /// <summary>
        /// These limits are passed to CommandRunner.RunHidden, and the translators quote the same
        /// minutes in their timeout messages: 20 for SFC, 30 for DISM, 15 for Defender and CHKDSK.
        /// Changing a value here also means changing the matching text in TranslateSfcResult,
        /// TranslateDismResult, TranslateDefenderResult or TranslateChkdskResult.
        /// </summary>
        private const int SfcTimeoutMs = 1200000; // 20 minutes
        private const int DismTimeoutMs = 1800000; // 30 minutes
        private const int DefenderTimeoutMs = 900000; // 15 minutes
        private const int ChkdskTimeoutMs = 900000; // 15 minutes

        /// <summary>
        /// 取得系統 OEM 主控台編碼，失敗時退回預設編碼。
        /// </summary>
        private static Encoding GetOemConsoleEncoding()
        {
            // Uses the OEM code page of the installed UI culture, the code page console tools
            // write to a redirected pipe. If that code page cannot be turned into an Encoding, the
            // catch falls back to Encoding.Default, which on .NET Framework is the system ANSI
            // code page, so callers always get a non-null encoding.
            try
            {
                return Encoding.GetEncoding(CultureInfo.InstalledUICulture.TextInfo.OEMCodePage);
            }
            catch
            {
                return Encoding.Default;
            }
        }

        /// <summary>
        /// 嚴格授權白名單動作調度器。
        /// </summary>
        public static DeepRepairResult ExecuteElevatedAction(string actionName, Action<string> onProgressLine)
        {
            // A null name becomes empty and surrounding spaces are trimmed. The comparisons below
            // are ordinal and case-insensitive, so " sfcscan " selects RunSfcScan. Only these six
            // names are dispatched; anything else, including an empty name, falls through to the
            // Error result, which echoes the trimmed name.
            string action = (actionName ?? string.Empty).Trim();
            if (string.Equals(action, "SfcScan", StringComparison.OrdinalIgnoreCase))
            {
                return RunSfcScan(onProgressLine);
            }
            if (string.Equals(action, "DismRestoreHealth", StringComparison.OrdinalIgnoreCase))
            {
                return RunDismRestoreHealth(onProgressLine);
            }
            if (string.Equals(action, "ResetWindowsUpdate", StringComparison.OrdinalIgnoreCase))
            {
                return RunResetWindowsUpdate(onProgressLine);
            }
            if (string.Equals(action, "RepairNetwork", StringComparison.OrdinalIgnoreCase))
            {
                return RunRepairNetwork(onProgressLine);
            }
            if (string.Equals(action, "RebootToWinRE", StringComparison.OrdinalIgnoreCase))
            {
                return RunRebootToWinRE(onProgressLine);
            }
            if (string.Equals(action, "ChkdskScan", StringComparison.OrdinalIgnoreCase))
            {
                return RunChkdskScan(onProgressLine);
            }

            // Non-whitelisted elevation actions are not permitted via this command dispatcher.
            return new DeepRepairResult
            {
                Success = false,
                Category = "Error",
                SummaryMessage = "不支援或未授權的深度修復操作：" + action
            };
        }

        /// <summary>
        /// 執行官方 SFC /scannow 系統檔案完整性檢查。
        /// </summary>
        public static DeepRepairResult RunSfcScan(Action<string> onProgressLine)
        {
            // EmitLog fills this list during the run and the list is then assigned to the result.
            // The summary line emitted after that assignment therefore also lands in the result's
            // Logs.
            List<string> logs = new List<string>();
            EmitLog(logs, onProgressLine, "[SFC] 正在啟動 Windows 官方系統檔案完整性檢查 (sfc.exe /scannow)...");
            EmitLog(logs, onProgressLine, "[SFC] 此檢查約需 3～15 分鐘，請勿關閉程式或強制關機。");

            string sfcPath = CommandRunner.GetSystem32ToolPath("sfc.exe");
            // SFC output is decoded with Encoding.Unicode (UTF-16), while the other tools use the
            // OEM code page. The callback normalizes each chunk and skips anything that becomes
            // empty, so NUL padding and blank lines never reach the log or the progress callback.
            CommandResult cmd = CommandRunner.RunHidden(
                sfcPath,
                "/scannow",
                SfcTimeoutMs,
                Encoding.Unicode,
                delegate (string rawLine)
                {
                    string line = NormalizeToolOutput(rawLine);
                    if (!string.IsNullOrEmpty(line))
                    {
                        EmitLog(logs, onProgressLine, line);
                    }
                });

            // Translation works on the full stdout plus stderr returned after the process ends,
            // not on the streamed lines. A timeout short-circuits translation to a Warning
            // whatever was printed.
            string combined = CombineToolOutput(cmd);
            DeepRepairResult res = TranslateSfcResult(cmd.ExitCode, combined, cmd.TimedOut);
            res.Logs = logs;

            EmitLog(logs, onProgressLine, "[SFC] " + res.SummaryMessage);

            return res;
        }

        /// <summary>
        /// 執行官方 DISM 映像修復。
        /// </summary>
        public static DeepRepairResult RunDismRestoreHealth(Action<string> onProgressLine)
        {
            List<string> logs = new List<string>();
            EmitLog(logs, onProgressLine, "[DISM] 正在啟動 Windows 系統映像修復引擎 (dism.exe /Online /Cleanup-Image /RestoreHealth)...");
            EmitLog(logs, onProgressLine, "[DISM] 此作業可能需要 5～25 分鐘（偶爾會停在 62.3% 屬正常現象），請耐心等候。");

            string dismPath = CommandRunner.GetSystem32ToolPath("dism.exe");
            // DISM redraws its progress bar with carriage returns. NormalizeToolOutput keeps only
            // the last segment of such a chunk, so each chunk logs one progress value instead of
            // every redraw.
            CommandResult cmd = CommandRunner.RunHidden(
                dismPath,
                "/Online /Cleanup-Image /RestoreHealth",
                DismTimeoutMs,
                GetOemConsoleEncoding(),
                delegate (string rawLine)
                {
                    string line = NormalizeToolOutput(rawLine);
                    if (!string.IsNullOrEmpty(line))
                    {
                        EmitLog(logs, onProgressLine, line);
                    }
                });

            // As with SFC, the verdict comes from the combined final output and the timeout flag.
            // The streamed lines serve only the log and the progress callback.
            string combined = CombineToolOutput(cmd);
            DeepRepairResult res = TranslateDismResult(cmd.ExitCode, combined, cmd.TimedOut);
            res.Logs = logs;

            EmitLog(logs, onProgressLine, "[DISM] " + res.SummaryMessage);

            return res;
        }

        /// <summary>
        /// 安全清理 Windows Update 更新下載快取 (SoftwareDistribution\Download)。
        /// 符合 Microsoft 官方最佳實踐：
        /// 1. 暫停相關 Windows 服務 (wuauserv, bits, cryptsvc)
        /// 2. 遞迴清理下載快取目錄下的「檔案」，保留原有目錄結構
        /// 3. finally 區塊絕對保證重新啟動相關 Windows 服務
        /// </summary>
        public static DeepRepairResult RunResetWindowsUpdate(Action<string> onProgressLine)
        {
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // If the Windows folder cannot be resolved, the path falls back to the default
            // C:\Windows location, so ResetWindowsUpdateCore always receives a non-empty
            // directory.
            string downloadDir = !string.IsNullOrWhiteSpace(windir)
                ? Path.Combine(windir, "SoftwareDistribution\\Download")
                : @"C:\Windows\SoftwareDistribution\Download";

            // Wires the real ServiceController helpers and JunkCleanerService into the testable
            // core. The flag and timestamp arguments of CleanDirectorySafe are forwarded as they
            // are.
            return ResetWindowsUpdateCore(
                downloadDir,
                StopServiceIfRunningDefault,
                StartServiceDefault,
                delegate(string dir) { return JunkCleanerService.CleanDirectorySafe(dir, false, false, DateTime.UtcNow); },
                onProgressLine);
        }

        /// <summary>
        /// Windows Update 快取重置核心實作 (可 DI 測試防呆)。
        /// </summary>
        public static DeepRepairResult ResetWindowsUpdateCore(
            string downloadCacheDir,
            Func<string, bool> stopServiceIfRunning,
            Func<string, bool> startService,
            Func<string, DirectoryCleanStats> cleanDirectory,
            Action<string> onProgressLine)
        {
            // The verdict is decided after the finally block, by priority. An exception from
            // stopping or cleaning gives Error; otherwise a service that failed to restart gives
            // Warning with RecommendReboot; otherwise the result is Repaired. Null delegates are
            // tolerated: no stop delegate means nothing is stopped or restarted, no clean delegate
            // yields empty stats, and a null start delegate counts every stopped service as a
            // restart failure.
            DeepRepairResult res = new DeepRepairResult();
            string[] updateServices = new string[] { "wuauserv", "bits", "cryptsvc" };
            // A service is recorded here only when its stop delegate returned true, and only
            // recorded services are restarted later. A service that was already stopped before the
            // reset therefore stays stopped afterwards.
            List<string> stoppedServices = new List<string>();
            DirectoryCleanStats stats = null;
            Exception actionException = null;
            List<string> criticalStartFailures = new List<string>();

            EmitLog(res.Logs, onProgressLine, "[Windows Update] 開始安全重置 Windows Update 下載快取...");

            try
            {
                // 1. 檢查並暫停 Windows Update 必需服務
                for (int i = 0; i < updateServices.Length; i++)
                {
                    string svc = updateServices[i];
                    EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 檢查並暫停服務：{0}", svc));
                    
                    // An exception from the stop delegate is logged and the service is treated as
                    // not running. The loop continues with the next service, and this one is not
                    // added to the restart list.
                    bool wasRunning = false;
                    if (stopServiceIfRunning != null)
                    {
                        try
                        {
                            wasRunning = stopServiceIfRunning(svc);
                        }
                        catch (Exception ex)
                        {
                            EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 暫停 {0} 時發生非致命訊息：{1}", svc, ex.Message));
                        }
                    }

                    if (wasRunning)
                    {
                        stoppedServices.Add(svc);
                        EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 已暫停服務：{0}", svc));
                    }
                    else
                    {
                        EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 服務 {0} 原已停止，略過暫停。", svc));
                    }
                }

                // 2. 執行安全快取清理
                EmitLog(res.Logs, onProgressLine, "[Windows Update] 正在安全清理更新下載快取目錄：" + (downloadCacheDir ?? string.Empty));
                if (cleanDirectory != null)
                {
                    // An exception thrown by the cleaner propagates to the outer catch and becomes
                    // the Error verdict. The finally block still restarts the services already
                    // stopped.
                    stats = cleanDirectory(downloadCacheDir);
                }
                else
                {
                    stats = new DirectoryCleanStats();
                }

                // Guarantees stats is non-null whenever no exception occurred. The Warning and
                // Repaired branches below rely on this when they read FilesDeleted, BytesFreed and
                // FilesSkipped.
                if (stats == null) stats = new DirectoryCleanStats();
            }
            catch (Exception ex)
            {
                actionException = ex;
                EmitLog(res.Logs, onProgressLine, "[Windows Update] 錯誤：" + ex.Message);
            }
            finally
            {
                // 3. finally 區塊絕對確保重新啟動已停止的相關服務 (逆序啟動)
                for (int i = stoppedServices.Count - 1; i >= 0; i--)
                {
                    // With all three services stopped, the restart order is cryptsvc, bits,
                    // wuauserv. Each restart has its own try, so one failure is recorded and the
                    // loop still attempts the remaining services.
                    string svc = stoppedServices[i];
                    try
                    {
                        EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 正在重新啟動服務：{0}", svc));
                        // A false return and an exception are handled alike. Both add the service
                        // to criticalStartFailures, which turns an otherwise successful clean into
                        // a Warning.
                        bool startOk = startService != null && startService(svc);
                        if (!startOk)
                        {
                            criticalStartFailures.Add(svc);
                        }
                        EmitLog(res.Logs, onProgressLine, startOk ? string.Format("[Windows Update] 已成功恢復服務：{0}", svc) : string.Format("[Windows Update] 服務 {0} 未能確認重新啟動。", svc));
                    }
                    catch (Exception ex)
                    {
                        criticalStartFailures.Add(svc);
                        EmitLog(res.Logs, onProgressLine, string.Format("[Windows Update] 重啟服務 {0} 發生警告：{1}", svc, ex.Message));
                    }
                }
            }

            // 生成深度修復結果
            if (actionException != null)
            {
                // The Error branch emits no summary line, because the catch block already logged
                // the exception message.
                res.Success = false;
                res.Category = "Error";
                res.SummaryMessage = "重置 Windows Update 快取時發生錯誤：" + actionException.Message;
            }
            else if (criticalStartFailures.Count > 0)
            {
                res.Success = false;
                res.RecommendReboot = true;
                res.Category = "Warning";
                // Example: 12 files deleted, 5,242,880 bytes freed and bits failing to start give
                // a summary with 12 files, "5.0 MB" from FormatBytes and "bits" as the failed
                // list. Several failures are joined with commas in restart order.
                res.SummaryMessage = string.Format("Windows Update 快取已清理（清除 {0} 個檔案、釋放 {1}），但部分背景更新服務（{2}）未能即時重啟，建議重新開機。",
                    stats.FilesDeleted, FormatBytes(stats.BytesFreed), string.Join(", ", criticalStartFailures.ToArray()));
                EmitLog(res.Logs, onProgressLine, "[Windows Update] " + res.SummaryMessage);
            }
            else
            {
                res.Success = true;
                res.Category = "Repaired";
                res.RecommendReboot = false;
                res.SummaryMessage = string.Format("Windows Update 下載快取重置完成！共清除 {0} 個卡住的更新暫存檔、釋放 {1}（略過 {2} 個鎖定檔），並已自動恢復背景更新服務。",
                    stats.FilesDeleted, FormatBytes(stats.BytesFreed), stats.FilesSkipped);
                EmitLog(res.Logs, onProgressLine, "[Windows Update] " + res.SummaryMessage);
            }

            return res;
        }

        /// <summary>
        /// 重設 Windows 網路與 DNS 堆疊。
        /// </summary>
        public static DeepRepairResult RunRepairNetwork(Action<string> onProgressLine)
        {
            // The three commands run in sequence. Each one runs even if an earlier one failed or
            // timed out, because the results are only evaluated after all three return.
            DeepRepairResult result = new DeepRepairResult();
            EmitLog(result.Logs, onProgressLine, "[網路修復] 開始執行 Windows 官方網路與 DNS 堆疊修復...");

            string ipconfigPath = CommandRunner.GetSystem32ToolPath("ipconfig.exe");
            string netshPath = CommandRunner.GetSystem32ToolPath("netsh.exe");
            Encoding enc = GetOemConsoleEncoding();

            EmitLog(result.Logs, onProgressLine, "[1/3] 清除 DNS 解析快取 (ipconfig /flushdns)...");
            // The DNS flush gets 30 seconds; the two netsh resets get 60 seconds each. All three
            // share the OEM console encoding resolved above.
            CommandResult c1 = CommandRunner.RunHidden(ipconfigPath, "/flushdns", 30000, enc, delegate (string line)
            {
                string l = NormalizeToolOutput(line);
                if (!string.IsNullOrEmpty(l)) EmitLog(result.Logs, onProgressLine, l);
            });

            EmitLog(result.Logs, onProgressLine, "[2/3] 重設 Winsock 通訊協定目錄 (netsh winsock reset)...");
            CommandResult c2 = CommandRunner.RunHidden(netshPath, "winsock reset", 60000, enc, delegate (string line)
            {
                string l = NormalizeToolOutput(line);
                if (!string.IsNullOrEmpty(l)) EmitLog(result.Logs, onProgressLine, l);
            });

            EmitLog(result.Logs, onProgressLine, "[3/3] 重設 TCP/IP 堆疊設定 (netsh int ip reset)...");
            CommandResult c3 = CommandRunner.RunHidden(netshPath, "int ip reset", 60000, enc, delegate (string line)
            {
                string l = NormalizeToolOutput(line);
                if (!string.IsNullOrEmpty(l)) EmitLog(result.Logs, onProgressLine, l);
            });

            // The DNS and Winsock steps count as done only on exit code 0 without a timeout. The
            // TCP/IP step accepts any non-negative exit code without a timeout.
            bool c1Ok = !c1.TimedOut && c1.ExitCode == 0;
            bool c2Ok = !c2.TimedOut && c2.ExitCode == 0;
            bool c3Ok = !c3.TimedOut && c3.ExitCode >= 0;

            // Every outcome recommends a reboot, the Error case included.
            result.RecommendReboot = true;

            if (c1Ok && c2Ok && c3Ok)
            {
                result.Success = true;
                result.Category = "Repaired";
                result.SummaryMessage = "網路 DNS 快取、Winsock 與 TCP/IP 堆疊已重設完成！請重新啟動電腦讓網路修復完全生效。";
            }
            else if (c1Ok || c2Ok)
            {
                // Warning is chosen when DNS or Winsock succeeded, whatever the TCP/IP result. The
                // outcome is Error only when both of those failed. Both messages report the raw
                // exit codes of all three steps.
                result.Success = false;
                result.Category = "Warning";
                result.SummaryMessage = string.Format("網路修復僅部分完成（DNS={0}、Winsock={1}、TCP/IP={2}），建議重新啟動電腦後測試連線。", c1.ExitCode, c2.ExitCode, c3.ExitCode);
            }
            else
            {
                result.Success = false;
                result.Category = "Error";
                result.SummaryMessage = string.Format("網路堆疊重設未完全成功（DNS={0}、Winsock={1}、TCP/IP={2}），請確認已授予系統管理員權限。", c1.ExitCode, c2.ExitCode, c3.ExitCode);
            }

            EmitLog(result.Logs, onProgressLine, "[網路修復] " + result.SummaryMessage);
            return result;
        }

        /// <summary>
        /// 執行 Defender 快速掃描。
        /// </summary>
        public static DeepRepairResult RunDefenderQuickScan(Action<string> onProgressLine)
        {
            List<string> logs = new List<string>();
            EmitLog(logs, onProgressLine, "[Defender] 正在檢查 Microsoft Defender 防毒服務狀態...");

            try
            {
                // If WinDefend exists but is not Running, no scan is attempted: a Warning is
                // returned and the observed status is logged. Any exception from opening or
                // querying the service, such as a missing service, is swallowed, and the method
                // goes on to locate MpCmdRun.exe.
                using (ServiceController sc = new ServiceController("WinDefend"))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        DeepRepairResult warnRes = new DeepRepairResult();
                        warnRes.Success = false;
                        warnRes.Category = "Warning";
                        warnRes.SummaryMessage = "Microsoft Defender 防毒服務目前未啟動（通常因您已安裝 Kaspersky、TrendMicro、ESET 等第三方防毒軟體接管防護），請直接使用您目前的防毒軟體進行掃描。";
                        warnRes.Logs = logs;
                        EmitLog(logs, onProgressLine, "[Defender] WinDefend 服務狀態：" + sc.Status.ToString());
                        EmitLog(logs, onProgressLine, "[Defender] " + warnRes.SummaryMessage);
                        return warnRes;
                    }
                }
            }
            catch
            {
                // 服務不存在或無法查詢，繼續嘗試定位 MpCmdRun.exe
            }

            EmitLog(logs, onProgressLine, "[Defender] 正在定位 Windows 官方 Microsoft Defender 命令列引擎 (MpCmdRun.exe)...");
            // LocateDefenderMpCmdRun returns an empty string, not null, when no candidate passes
            // its checks. That case ends with NotFound before any process is started.
            string mpCmdRun = LocateDefenderMpCmdRun();
            if (string.IsNullOrEmpty(mpCmdRun))
            {
                DeepRepairResult errRes = new DeepRepairResult();
                errRes.Success = false;
                errRes.Category = "NotFound";
                errRes.SummaryMessage = "找不到 Microsoft Defender 掃描元件 (MpCmdRun.exe)。若您已安裝第三方防毒軟體，系統可能已由該防毒軟體接管防護。";
                errRes.Logs = logs;
                EmitLog(logs, onProgressLine, "[Defender] " + errRes.SummaryMessage);
                return errRes;
            }

            EmitLog(logs, onProgressLine, "[Defender] 已定位官方掃描引擎：" + mpCmdRun);
            EmitLog(logs, onProgressLine, "[Defender] 開始執行 Microsoft Defender 官方快速掃描 (-Scan -ScanType 1)...");

            // Passing null as the encoding leaves the choice to CommandRunner.RunHidden. -ScanType
            // 1 requests the quick scan announced in the log line above.
            CommandResult cmd = CommandRunner.RunHidden(
                mpCmdRun,
                "-Scan -ScanType 1",
                DefenderTimeoutMs,
                null,
                delegate (string rawLine)
                {
                    string line = NormalizeToolOutput(rawLine);
                    if (!string.IsNullOrEmpty(line))
                    {
                        EmitLog(logs, onProgressLine, line);
                    }
                });

            // The combined output feeds TranslateDefenderResult, whose regex checks decide between
            // Clean, ThreatsFound and Warning. The exit code alone is not enough for that
            // decision.
            string combined = CombineToolOutput(cmd);
            DeepRepairResult res = TranslateDefenderResult(cmd.ExitCode, combined, cmd.TimedOut);
            res.Logs = logs;

            EmitLog(logs, onProgressLine, "[Defender] " + res.SummaryMessage);

            return res;
        }

        /// <summary>
        /// 排程進入 Windows RE 進階修復環境。
        /// </summary>
        public static DeepRepairResult RunRebootToWinRE(Action<string> onProgressLine)
        {
            DeepRepairResult result = new DeepRepairResult();
            EmitLog(result.Logs, onProgressLine, "[WinRE] 正在透過 Windows 官方 shutdown.exe 排程進入進階修復環境 (/r /o /t 5)...");

            string shutdownPath = CommandRunner.GetSystem32ToolPath("shutdown.exe");
            Encoding enc = GetOemConsoleEncoding();

            // /r restarts, /o boots into the advanced startup options and /t 5 sets a five-second
            // delay. shutdown.exe only schedules the restart and returns, which is why a 15-second
            // timeout is enough.
            CommandResult cmd = CommandRunner.RunHidden(
                shutdownPath,
                "/r /o /t 5",
                15000,
                enc,
                delegate (string line)
                {
                    string l = NormalizeToolOutput(line);
                    if (!string.IsNullOrEmpty(l)) EmitLog(result.Logs, onProgressLine, l);
                });

            // Only exit code 0 without a timeout counts as scheduled. Otherwise the normalized
            // standard error text is appended after a colon when it is not empty.
            if (!cmd.TimedOut && cmd.ExitCode == 0)
            {
                result.Success = true;
                result.RecommendReboot = true;
                result.Category = "RebootScheduled";
                result.SummaryMessage = "已成功排程於 5 秒後重新開機，並直接進入 Windows 官方藍色進階修復選單 (WinRE)。";
            }
            else
            {
                result.Success = false;
                result.Category = "Error";
                string sErr = NormalizeToolOutput(cmd.StandardError);
                result.SummaryMessage = string.Format("無法排程進入 WinRE（錯誤碼 {0}）{1}。請確認本機 WinRE 修復環境已啟用。", cmd.ExitCode, string.IsNullOrEmpty(sErr) ? string.Empty : "：" + sErr);
            }

            EmitLog(result.Logs, onProgressLine, "[WinRE] " + result.SummaryMessage);
            return result;
        }

        /// <summary>
        /// 安全定位 Windows 官方記憶體診斷工具 mdsched.exe。
        /// </summary>
        public static string LocateMemoryDiagnosticTool()
        {
            // Takes the directory of the path that CommandRunner.GetSystem32ToolPath resolves and
            // re-validates mdsched.exe there with the overload below. An empty resolved path
            // yields an empty result.
            string system32Path = CommandRunner.GetSystem32ToolPath("mdsched.exe");
            string systemDir = !string.IsNullOrEmpty(system32Path) ? Path.GetDirectoryName(system32Path) : string.Empty;
            return LocateMemoryDiagnosticTool(systemDir);
        }

        /// <summary>
        /// 嚴格校驗並定位 System32/SysWOW64 中的 mdsched.exe。
        /// </summary>
        public static string LocateMemoryDiagnosticTool(string systemDir)
        {
            // Blank input returns empty without touching the file system. The candidate is
            // returned only if it exists and SafePathGuard reports neither the file nor any parent
            // as a reparse point. Any exception, such as one from an invalid path, also yields an
            // empty string.
            if (string.IsNullOrWhiteSpace(systemDir)) return string.Empty;
            try
            {
                string exePath = Path.Combine(systemDir.Trim(), "mdsched.exe");
                if (File.Exists(exePath) && !SafePathGuard.IsReparsePoint(exePath) && !SafePathGuard.HasReparsePointInHierarchy(exePath))
                {
                    return exePath;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// 呼叫 Windows 官方記憶體診斷工具 mdsched.exe 開啟診斷精靈視窗。僅呼叫官方簽章工具，絕不斷電、改動分割區或重開機。
        /// </summary>
        public static DeepRepairResult LaunchWindowsMemoryDiagnostic(Action<string> onProgressLine)
        {
            DeepRepairResult result = new DeepRepairResult();
            EmitLog(result.Logs, onProgressLine, "[記憶體診斷] 正在定位 Windows 官方記憶體診斷工具 (mdsched.exe)...");

            string exePath = LocateMemoryDiagnosticTool();
            // The File.Exists check repeats the locator's own test. An empty path or a missing
            // file ends with NotFound before any process is started.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                result.Success = false;
                result.Category = "NotFound";
                result.SummaryMessage = "找不到 Windows 官方記憶體診斷工具 (mdsched.exe)，您的 Windows 環境可能未安裝此內建元件。";
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] " + result.SummaryMessage);
                return result;
            }

            try
            {
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] 已定位官方工具：" + exePath);
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] 正在開啟 Windows 官方「記憶體診斷工具」精靈視窗...");
                
                // UseShellExecute hands the launch to the shell, including any elevation prompt.
                // The returned process handle, if any, is disposed at once without waiting, so
                // Success means only that the window was opened, not that a memory test ran.
                Process diagProc = Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });

                if (diagProc != null) diagProc.Dispose();

                result.Success = true;
                result.RecommendReboot = false; // 交由 Windows 官方 GUI 精靈接管使用者重開機排程
                result.Category = "Clean";
                result.SummaryMessage = "已開啟 Windows 官方「記憶體診斷工具」視窗！您可依需求選擇「立即重新啟動並檢查問題」或「下次啟動電腦時檢查問題」。";
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] " + result.SummaryMessage);
            }
            catch (System.ComponentModel.Win32Exception wEx)
            {
                // A cancelled prompt is reported as a Warning with no change made. Every other
                // Win32 error becomes Error with the exception message.
                if (wEx.NativeErrorCode == 1223) // ERROR_CANCELLED
                {
                    result.Success = false;
                    result.Category = "Warning";
                    result.SummaryMessage = "您已取消開啟 Windows 官方記憶體診斷工具授權視窗，未進行任何變更。";
                }
                else
                {
                    result.Success = false;
                    result.Category = "Error";
                    result.SummaryMessage = "開啟 Windows 記憶體診斷工具失敗：" + wEx.Message;
                }
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] " + result.SummaryMessage);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Category = "Error";
                result.SummaryMessage = "開啟 Windows 記憶體診斷工具失敗：" + ex.Message;
                EmitLog(result.Logs, onProgressLine, "[記憶體診斷] " + result.SummaryMessage);
            }

            return result;
        }

        /// <summary>
        /// 安全定位 Windows 官方磁碟檢查工具 chkdsk.exe。(複用現有安全解析方式)
        /// </summary>
        public static string LocateChkdskTool()
        {
            // Same resolution as for mdsched.exe: the directory of the resolved System32 path is
            // re-checked by the overload below. An unresolved path gives an empty string, which
            // RunChkdskScan reports as NotFound.
            string system32Path = CommandRunner.GetSystem32ToolPath("chkdsk.exe");
            string systemDir = !string.IsNullOrEmpty(system32Path) ? Path.GetDirectoryName(system32Path) : string.Empty;
            return LocateChkdskTool(systemDir);
        }

        /// <summary>
        /// 嚴格校驗並定位 System32/SysWOW64 中的 chkdsk.exe。
        /// </summary>
        public static string LocateChkdskTool(string systemDir)
        {
            if (string.IsNullOrWhiteSpace(systemDir)) return string.Empty;
            try
            {
                string exePath = Path.Combine(systemDir.Trim(), "chkdsk.exe");
                if (File.Exists(exePath) && !SafePathGuard.IsReparsePoint(exePath) && !SafePathGuard.HasReparsePointInHierarchy(exePath))
                {
                    return exePath;
                }
            }
            catch { }
            return string.Empty;
        }

        // 磁碟代號格式：僅接受單一磁碟代號（例如 "C:"），嚴禁任何額外字串（防止注入 /f /r /x 等參數）
        private static readonly Regex ChkdskDriveRegex = new Regex(@"^[A-Za-z]:$", RegexOptions.Compiled);

        /// <summary>
        /// 嚴格驗證磁碟代號格式：僅接受單一磁碟代號（例如 "C:" 或 "C:\"），嚴禁任何額外字串。
        /// </summary>
        public static bool TryNormalizeChkdskDrive(string rawDrive, out string normalizedDrive)
        {
            // Trims the input, drops one trailing backslash from a three-character root, then
            // requires exactly one letter and a colon. Examples: " c:\ " becomes "C:", while
            // "C:\Windows", "C: /f" and "CC:" are rejected and leave normalizedDrive empty. The
            // result is upper-cased, so "c:" and "C:" yield the same string.
            normalizedDrive = string.Empty;
            if (string.IsNullOrWhiteSpace(rawDrive)) return false;
            string candidate = rawDrive.Trim();
            if (candidate.Length == 3 && candidate[2] == '\\') candidate = candidate.Substring(0, 2);
            if (!ChkdskDriveRegex.IsMatch(candidate)) return false;
            normalizedDrive = candidate.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// 從 Windows 目錄解析系統磁碟代號（例如 "C:"）。優先使用系統目錄，失敗時退回 SystemDrive 環境變數，備援為 "C:"。
        /// </summary>
        public static string GetSystemDriveSpec()
        {
            // Tries the root of the Windows folder first, for example "C:\" from C:\Windows
            // normalized to "C:", then the SystemDrive environment variable. Each step swallows
            // its own exceptions, and only a value accepted by TryNormalizeChkdskDrive is
            // returned, so the result is always a valid single drive spec.
            try
            {
                string windir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                if (!string.IsNullOrWhiteSpace(windir))
                {
                    string root = Path.GetPathRoot(windir);
                    string normalized;
                    if (TryNormalizeChkdskDrive(root, out normalized)) return normalized;
                }
            }
            catch { }
            try
            {
                string envDrive = System.Environment.GetEnvironmentVariable("SystemDrive");
                string normalized;
                if (TryNormalizeChkdskDrive(envDrive, out normalized)) return normalized;
            }
            catch { }
            return "C:";
        }

        /// <summary>
        /// 建構純唯讀 CHKDSK 指令引數。嚴格禁止 /f /r /x 等任何修復或寫入型旗標；僅允許單一已驗證磁碟代號。
        /// 公開以供純函式單元測試驗證（絕不對真實磁碟執行）。
        /// </summary>
        public static string BuildReadOnlyChkdskArguments(string rawDrive)
        {
            // The returned argument string is only the normalized drive; for example "d:\" becomes
            // "D:", so no switch can reach chkdsk.exe this way. Invalid input throws
            // ArgumentException instead of returning a fallback.
            string normalized;
            if (!TryNormalizeChkdskDrive(rawDrive, out normalized))
            {
                throw new ArgumentException("無效或不安全的磁碟代號（CHKDSK 唯讀檢測僅允許單一磁碟代號，嚴禁附加 /f /r /x 等參數）：" + (rawDrive ?? string.Empty), "rawDrive");
            }
            return normalized;
        }

        /// <summary>
        /// 執行官方 CHKDSK 系統槽「純唯讀」磁碟檢測（永遠不帶任何 /f /r /x 等修復參數，僅回報檔案系統與壞軌狀態）。
        /// </summary>
        public static DeepRepairResult RunChkdskScan(Action<string> onProgressLine)
        {
            List<string> logs = new List<string>();
            EmitLog(logs, onProgressLine, "[CHKDSK] 正在定位 Windows 官方磁碟檢查工具 (chkdsk.exe)...");

            string chkdskPath = LocateChkdskTool();
            if (string.IsNullOrEmpty(chkdskPath))
            {
                DeepRepairResult errRes = new DeepRepairResult();
                errRes.Success = false;
                errRes.Category = "NotFound";
                errRes.SummaryMessage = "找不到 Windows 官方磁碟檢查工具 (chkdsk.exe)，請確認您的 Windows 系統元件完整。";
                errRes.Logs = logs;
                EmitLog(logs, onProgressLine, "[CHKDSK] " + errRes.SummaryMessage);
                return errRes;
            }

            // 嚴格固定僅允許系統磁碟單一代號；嚴禁 /f /r /x 及其他任何修復或寫入型旗標
            string systemDriveSpec = GetSystemDriveSpec();
            // GetSystemDriveSpec returns only values that TryNormalizeChkdskDrive accepts, or
            // "C:", so this call does not throw in practice. The same string goes to
            // TranslateChkdskResult, so the summaries name the drive that was checked.
            string arguments = BuildReadOnlyChkdskArguments(systemDriveSpec);

            EmitLog(logs, onProgressLine, "[CHKDSK] 已定位官方工具：" + chkdskPath);
            EmitLog(logs, onProgressLine, string.Format("[CHKDSK] 正在執行系統槽 {0} 純唯讀檔案系統檢測（chkdsk.exe {0}，絕不加 /f /r /x，不鎖磁碟、不改動任何資料）...", arguments));
            EmitLog(logs, onProgressLine, "[CHKDSK] 此檢測約需 1～10 分鐘，請勿關閉程式。");

            Encoding enc = GetOemConsoleEncoding();

            CommandResult cmd = CommandRunner.RunHidden(
                chkdskPath,
                arguments,
                ChkdskTimeoutMs,
                enc,
                delegate (string rawLine)
                {
                    string line = NormalizeToolOutput(rawLine);
                    if (!string.IsNullOrEmpty(line))
                    {
                        EmitLog(logs, onProgressLine, line);
                    }
                });

            string combined = CombineToolOutput(cmd);
            DeepRepairResult res = TranslateChkdskResult(cmd.ExitCode, combined, cmd.TimedOut, arguments);
            res.Logs = logs;

            EmitLog(logs, onProgressLine, "[CHKDSK] " + res.SummaryMessage);

            return res;
        }

        /// <summary>
        /// 正規化與淨化外部工具命令列輸出。
        /// 剔除空字元，套用 CR 游標折疊以抹去 DISM 進度條重複行，過濾完全空白的行。
        /// </summary>
        public static string NormalizeToolOutput(string raw)
        {
            // Strips NUL characters first, then splits on line feeds and treats each piece
            // separately. Surviving lines are trimmed and rejoined with CRLF. Input that is null,
            // empty or all whitespace returns an empty string, which the callers use to skip
            // logging.
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            StringBuilder clean = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\0') continue;
                clean.Append(c);
            }

            string txt = clean.ToString();
            string[] parts = txt.Split('\n');
            List<string> finalLines = new List<string>(parts.Length);

            for (int i = 0; i < parts.Length; i++)
            {
                string line = parts[i];
                // In a line containing carriage returns only the last non-blank segment is kept,
                // as a console would show after overwriting: "Progress 10%\rProgress 62.3%\r"
                // becomes "Progress 62.3%". A trailing "\r" from a CRLF line ending leaves the
                // text intact, because blank segments are skipped.
                if (line.IndexOf('\r') >= 0)
                {
                    string[] crParts = line.Split('\r');
                    string finalSeg = string.Empty;
                    for (int j = 0; j < crParts.Length; j++)
                    {
                        string t = crParts[j].Trim();
                        if (!string.IsNullOrEmpty(t))
                        {
                            finalSeg = t;
                        }
                    }
                    if (!string.IsNullOrEmpty(finalSeg))
                    {
                        finalLines.Add(finalSeg);
                    }
                }
                else
                {
                    string t = line.Trim();
                    if (!string.IsNullOrEmpty(t))
                    {
                        finalLines.Add(t);
                    }
                }
            }

            if (finalLines.Count <= 0) return string.Empty;
            return string.Join("\r\n", finalLines.ToArray());
        }

        /// <summary>
        /// 將 SFC 輸出與結束碼轉譯為正體中文結構化結果。
        /// </summary>
        public static DeepRepairResult TranslateSfcResult(int exitCode, string rawOutput, bool timedOut)
        {
            // Checks run in a fixed order and the first match returns: timeout, corrupted
            // component metadata, clean or repaired phrases (both only with exit code 0),
            // unable-to-fix phrases, pending-repair phrases, then a bare exit-code fallback.
            // Phrases are matched case-insensitively anywhere in the output, in English,
            // Traditional and Simplified Chinese.
            DeepRepairResult res = new DeepRepairResult();
            if (timedOut)
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "SFC 系統檔案掃描執行超過 20 分鐘而逾時中止。建議先重開機後再次執行，或改先執行 DISM 映像修復。";
                return res;
            }

            string outClean = NormalizeMultilineOutput(rawOutput);

            // 偵測損毀元件存放區中繼資料（必須先於其他判定）
            if (ContainsIgnoreCase(outClean, "元件中繼資料已損毀") ||
                ContainsIgnoreCase(outClean, "corrupted component metadata") ||
                ContainsIgnoreCase(outClean, "component metadata is corrupted"))
            {
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Warning";
                res.SummaryMessage = "偵測到 Windows 元件存放區中繼資料損毀，SFC 無法自行完成檢查。請先執行「DISM 系統映像修復」，完成後再重新執行 SFC 掃描。";
                return res;
            }

            // 成功：未發現任何完整性違規
            if (exitCode == 0)
            {
                // With exit code 0, a no-violations phrase yields Clean without reboot, and a
                // repaired phrase in the next block yields Repaired with reboot. Because the clean
                // test comes first, output containing both kinds of phrase is reported as Clean.
                if (ContainsIgnoreCase(outClean, "did not find any integrity violations") ||
                    ContainsIgnoreCase(outClean, "找不到任何完整性違規") ||
                    ContainsIgnoreCase(outClean, "找不到任何完整性的違規") ||
                    ContainsIgnoreCase(outClean, "未找到任何完整性冲突"))
                {
                    res.Success = true;
                    res.RecommendReboot = false;
                    res.Category = "Clean";
                    res.SummaryMessage = "Windows 系統核心檔案完整無缺，未發現任何損毀或違規！";
                    return res;
                }
            }

            // 成功：已發現受損檔案且已順利修復
            if (exitCode == 0)
            {
                if (ContainsIgnoreCase(outClean, "found corrupt files and successfully repaired them") ||
                    ContainsIgnoreCase(outClean, "發現受損檔案，且已順利修復") ||
                    ContainsIgnoreCase(outClean, "發現損毀的檔案並已成功修復") ||
                    ContainsIgnoreCase(outClean, "找到了损坏文件并成功修复了它们"))
                {
                    res.Success = true;
                    res.RecommendReboot = true;
                    res.Category = "Repaired";
                    res.SummaryMessage = "已偵測並成功修復損毀的 Windows 系統檔案！建議重新啟動電腦讓修復完全生效。";
                    return res;
                }
            }

            // 需先進行映像修復：無法修復部分檔案
            if (ContainsIgnoreCase(outClean, "unable to fix some") ||
                ContainsIgnoreCase(outClean, "無法修復其中某些檔案") ||
                ContainsIgnoreCase(outClean, "無法修復其中部分檔案") ||
                ContainsIgnoreCase(outClean, "无法修复其中的某些文件"))
            {
                // The unable-to-fix and pending-repair checks ignore the exit code, so they apply
                // whether SFC returned 0 or not. Both give a Warning that advises a follow-up step
                // instead of an Error.
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Warning";
                res.SummaryMessage = "偵測到部分系統檔案無法由 SFC 直接修復。請先執行「DISM 系統映像修復」，完成後再重新執行一次 SFC 掃描。";
                return res;
            }

            // 擱置中修復作業需重開機
            if (ContainsIgnoreCase(outClean, "system repair pending") ||
                ContainsIgnoreCase(outClean, "pending system repair") ||
                ContainsIgnoreCase(outClean, "擱置中的系統修復作業") ||
                ContainsIgnoreCase(outClean, "等待重新開機") ||
                ContainsIgnoreCase(outClean, "等待重新启动"))
            {
                res.Success = false;
                res.RecommendReboot = true;
                res.Category = "Warning";
                res.SummaryMessage = "系統目前有尚未完成的修復作業等待重新開機，請先重新啟動電腦後再執行 SFC 檢查。";
                return res;
            }

            // Reached when no known phrase matched, for example when the output is in another
            // language. Exit code 0 is still treated as Clean; any other code becomes Error with
            // the code quoted.
            if (exitCode == 0)
            {
                res.Success = true;
                res.RecommendReboot = false;
                res.Category = "Clean";
                res.SummaryMessage = "SFC 系統檔案完整性檢查已完成（結束碼 0）。";
            }
            else
            {
                res.Success = false;
                res.Category = "Error";
                res.SummaryMessage = string.Format(
                    "SFC 系統檔案掃描未順利完成（結束碼 {0}），請檢視下方執行紀錄。",
                    exitCode);
            }

            return res;
        }

        /// <summary>
        /// 將 DISM 輸出與結束碼轉譯為正體中文結構化結果。
        /// </summary>
        public static DeepRepairResult TranslateDismResult(int exitCode, string rawOutput, bool timedOut)
        {
            // Known error codes in the output text are checked before the exit code. A
            // missing-source or download failure is therefore reported as a Warning with specific
            // advice, whatever exit code DISM returned.
            DeepRepairResult res = new DeepRepairResult();
            if (timedOut)
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "DISM 系統映像修復超過 30 分鐘而逾時。請確認網路連線順暢後再重試。";
                return res;
            }

            string outClean
                = NormalizeMultilineOutput(rawOutput);

            // 找不到修復來源檔 (0x800f081f)：以錯誤碼或中英文訊息比對
            if (ContainsIgnoreCase(outClean, "0x800f081f") ||
                ContainsIgnoreCase(outClean, "source files could not be found") ||
                ContainsIgnoreCase(outClean, "找不到來源檔案"))
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "DISM 找不到修復所需的來源檔案（錯誤碼 0x800f081f）。請確認網路連線正常且 Windows Update 可運作，必要時需掛載 Windows 安裝映像檔。";
                return res;
            }

            // Windows Update 下載錯誤：常見 0x800f0906 / 0x800f0907 / 0x800f0915 / 0x800f0950 / 0x800f0954
            if (ContainsIgnoreCase(outClean, "0x800f0906") ||
                ContainsIgnoreCase(outClean, "0x800f0907") ||
                ContainsIgnoreCase(outClean, "0x800f0915") ||
                ContainsIgnoreCase(outClean, "0x800f0950") ||
                ContainsIgnoreCase(outClean, "0x800f0954"))
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "DISM 無法從 Windows Update 下載修復檔案（0x800f0906/0907/0915/0950/0954）。請檢查網路連線、WSUS 原則或防火牆設定後重試。";
                return res;
            }

            // Exit code 3010 is treated as success, with a message saying a restart is still
            // needed to finish. Both 0 and 3010 set RecommendReboot and Category Repaired; any
            // other code becomes Error with the code quoted.
            if (exitCode == 0 || exitCode == 3010)
            {
                res.Success = true;
                res.RecommendReboot = true;
                res.Category = "Repaired";
                res.SummaryMessage = exitCode == 3010
                    ? "DISM 系統映像還原已順利完成，系統需要重新開機以完成最終套用！建議重新啟動後再執行一次 SFC 掃描。"
                    : "DISM 系統映像還原已順利完成！建議接著執行一次 SFC 掃描或重新啟動電腦。";
                return res;
            }

            res.Success = false;
            res.Category = "Error";
            res.SummaryMessage = string.Format(
                "DISM 系統映像修復未順利完成（結束碼 {0}），請檢視下方執行紀錄。",
                exitCode);

            return res;
        }


        /// <summary>
        /// 將 Defender 快速掃描輸出與結束碼轉譯為正體中文判定結果。
        /// 採用正規表示式精確比對正體中文與簡體中文病毒偵測口語句型，絕不可將一般執行日誌誤判為威脅。
        /// </summary>
        public static DeepRepairResult TranslateDefenderResult(int exitCode, string rawOutput, bool timedOut)
        {
            DeepRepairResult res = new DeepRepairResult();
            if (timedOut)
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "Microsoft Defender 官方快速掃描超過 15 分鐘逾時，您可直接開啟「Windows 安全性」檢視掃描狀態。";
                return res;
            }

            string outClean = NormalizeMultilineOutput(rawOutput);

            // hasNoThreats requires exit code 0 plus a clean-scan line such as "found no
            // threats", "found 0 threats" or the Chinese no-threat phrase. Its only effect is to
            // stop the bare code text 0x80508023 from counting as a threat.
            bool hasNoThreats = exitCode == 0 && DefenderNoThreatsRegex.IsMatch(outClean);

            // 威脅偵測關鍵字：僅在真實威脅命中統計行、清理列表、威脅碼（HRESULT）出現時判定為威脅，不再單靠 exitCode == 2。
            bool foundThreats = ContainsIgnoreCase(outClean, "LIST OF DETECTED THREATS")
                              || ContainsIgnoreCase(outClean, "MpCleanThreats")
                              || DefenderThreatsFoundRegex.IsMatch(outClean)
                              || DefenderZhThreatsFoundRegex.IsMatch(outClean)
                              || (!hasNoThreats && ContainsIgnoreCase(outClean, "0x80508023"));

            // foundThreats holds on any of these: a detected-threats list header, an
            // MpCleanThreats mention, a non-zero count line ("found 3 threats" matches, "found 0
            // threats" does not), or 發現/发现 with a non-zero number and 威脅/威胁 within 20 characters
            // on one line. The code case above also counts. With exit code 0 the threat is
            // reported as handled and a reboot advised; otherwise it is ThreatsFound.
            if (foundThreats)
            {
                if (exitCode == 0)
                {
                    res.Success = true;
                    res.RecommendReboot = true;
                    res.Category = "Warning";
                    res.SummaryMessage = "Microsoft Defender 官方快速掃描偵測到威脅並已自動隔離或處理，建議重新啟動電腦並開啟「Windows 安全性 → 病毒與威脅防護」再次確認！";
                    return res;
                }

                res.Success = false;
                res.Category = "ThreatsFound";
                res.SummaryMessage = "Microsoft Defender 官方快速掃描偵測到潛在威脅！請立即開啟 Windows 系統內建的「Windows 安全性 → 病毒與威脅防護」進行檢視與隔離處理。";
                return res;
            }

            // Without threat evidence, exit code 0 is Clean. Exit code 2 is then tested against
            // the disabled-service and generic-failure patterns and becomes ThreatsFound only when
            // neither matches. Every other non-zero code ends as a Warning, never ThreatsFound.
            if (exitCode == 0)
            {
                res.Success = true;
                res.Category = "Clean";
                res.SummaryMessage = "Microsoft Defender 官方快速掃描完成，未發現任何惡意威脅！";
                return res;
            }

            if (exitCode == 2)
            {
                // The disabled-service pattern matches the listed hr= codes or a not-running
                // phrase. It is tested before the generic pattern because the generic hr=0x plus
                // four to eight hex digits would match those same lines and give the less specific
                // message.
                if (DefenderDisabledErrorRegex.IsMatch(outClean))
                {
                    res.Success = false;
                    res.Category = "Warning";
                    res.SummaryMessage = "Microsoft Defender 防毒服務目前未啟動（可能已由 Kaspersky 等第三方防毒軟體接管即時防護），請直接使用您目前的防毒軟體執行掃描。";
                    return res;
                }

                if (DefenderGenericCmdFailRegex.IsMatch(outClean))
                {
                    res.Success = false;
                    res.Category = "Warning";
                    res.SummaryMessage = string.Format("Microsoft Defender 命令列掃描未能執行（結束碼 {0}）；若您已安裝第三方防毒軟體或系統原則限制 Defender，屬正常現象，請使用您目前的防毒軟體掃描。", exitCode);
                    return res;
                }

                res.Success = false;
                res.Category = "ThreatsFound";
                res.SummaryMessage = "Microsoft Defender 官方快速掃描偵測到潛在威脅！請立即開啟 Windows 系統內建的「Windows 安全性 → 病毒與威脅防護」進行檢視與隔離處理。";
                return res;
            }

            // exitCode != 0 且未偵測到任何真實病毒威脅特徵 → 回報 Warning（Defender 服務未啟動 / 第三方防毒接管 / 系統原則限制 / 一般命令列失敗），絕不再誤判為威脅。
            if (DefenderDisabledErrorRegex.IsMatch(outClean))
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = "Microsoft Defender 防毒服務目前未啟動（可能已由 Kaspersky 等第三方防毒軟體接管即時防護），請直接使用您目前的防毒軟體執行掃描。";
                return res;
            }

            if (DefenderGenericCmdFailRegex.IsMatch(outClean))
            {
                res.Success = false;
                res.Category = "Warning";
                res.SummaryMessage = string.Format("Microsoft Defender 命令列掃描未能執行（結束碼 {0}）；若您已安裝第三方防毒軟體或系統原則限制 Defender，屬正常現象，請使用您目前的防毒軟體掃描。", exitCode);
                return res;
            }

            res.Success = false;
            res.Category = "Warning";
            res.SummaryMessage = string.Format("Microsoft Defender 快速掃描結束（結束碼 {0}）；若您有安裝其他防毒軟體，Defender 命令列掃描可能會受限。", exitCode);
            return res;
        }

        /// <summary>
        /// 將 CHKDSK 輸出與結束碼轉譯為正體中文結構化結果（不推薦自動修復重開機）。
        /// </summary>
        public static DeepRepairResult TranslateChkdskResult(int exitCode, string rawOutput, bool timedOut)
        {
            // Passes an empty drive spec, which TryNormalizeChkdskDrive rejects, so the summaries
            // use the generic system-drive label.
            return TranslateChkdskResult(exitCode, rawOutput, timedOut, string.Empty);
        }

        /// <summary>
        /// 將 CHKDSK 輸出與結束碼轉譯為正體中文結構化結果，並於摘要訊息中帶入磁碟代號供操作者辨識正在檢測的磁碟。
        /// </summary>
        public static DeepRepairResult TranslateChkdskResult(int exitCode, string rawOutput, bool timedOut, string driveSpec)
        {
            DeepRepairResult res = new DeepRepairResult();
            string normalizedDrive;
            // driveLabel is the normalized spec, for example "C:" from "c:", or the fixed
            // system-drive label when the spec is missing or invalid. RecommendReboot is false on
            // every path below, since the scan is read-only and repair is left to the user.
            string driveLabel = TryNormalizeChkdskDrive(driveSpec, out normalizedDrive) ? normalizedDrive : "系統槽";
            if (timedOut)
            {
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Warning";
                res.SummaryMessage = string.Format("CHKDSK 唯讀磁碟檢測（{0}）執行超過 15 分鐘而逾時中止（未對磁碟進行任何修改）。建議待系統閒置後再重試。", driveLabel);
                return res;
            }

            string outClean
                = NormalizeMultilineOutput(rawOutput);

            // The checks return on the first match, in this order: timeout, privilege or
            // direct-access failure, bad sectors, logical file-system errors, clean exit 0, other
            // exit 0, exit codes 2 and 3, then Error. A privilege phrase therefore wins even if
            // the output also mentions bad sectors.
            if (ContainsIgnoreCase(outClean, "access denied") ||
                ContainsIgnoreCase(outClean, "sufficient privileges") ||
                ContainsIgnoreCase(outClean, "elevated mode") ||
                ContainsIgnoreCase(outClean, "cannot open volume for direct access") ||
                ContainsIgnoreCase(outClean, "存取被拒") ||
                ContainsIgnoreCase(outClean, "拒絕存取") ||
                ContainsIgnoreCase(outClean, "沒有足夠的權限") ||
                ContainsIgnoreCase(outClean, "没有足够的权限") ||
                ContainsIgnoreCase(outClean, "無法開啟磁碟區進行直接存取") ||
                ContainsIgnoreCase(outClean, "无法打开卷进行直接访问"))
            {
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Error";
                res.SummaryMessage = string.Format("無法執行 {0} CHKDSK 唯讀檢測：系統管理員權限不足或磁碟區暫時無法直接存取，請確認已授予管理員權限後再試。", driveLabel);
                return res;
            }

            // 偵測到英文/中文壞軌與損毀磁區（數量須大於 0）
            if (ChkdskBadSectorsEnRegex.IsMatch(outClean) ||
                ChkdskBadSectorsZhBeforeRegex.IsMatch(outClean) ||
                ChkdskBadSectorsZhAfterRegex.IsMatch(outClean))
            {
                // The English pattern needs a count starting with 1-9 before "bad sectors" or "bad
                // clusters", with an optional unit and "in". "8 KB in bad sectors" matches, "0 KB
                // in bad sectors" does not, and the look-behind stops a match starting mid-number,
                // so "05 KB" is not read as 5. The Chinese patterns accept the count before the
                // term or up to 20 non-punctuation characters after it.
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Error";
                res.SummaryMessage = string.Format("⚠️ 嚴重警示：{0} 唯讀檢測發現損毀磁區／壞軌（Bad Sectors）！本次為純唯讀檢查未改動任何資料，請立即停止大量寫入並優先備份重要檔案至外接硬碟或雲端，再評估更換磁碟。", driveLabel);
                return res;
            }

            // 檔案系統邏輯錯誤 — 英文、正體中文與簡體中文「發現錯誤」，排除「未發現錯誤 / 沒有發現錯誤」等否定語句
            bool hasEn = ContainsIgnoreCase(outClean, "errors found") && !ContainsIgnoreCase(outClean, "no errors found");
            // Each negative phrase contains its positive phrase; for example "no errors found"
            // contains "errors found". The positive match is therefore discarded when a negative
            // phrase appears anywhere in the output. The read-only-cannot-continue phrases are
            // grouped here too, so they give a Warning rather than an Error.
            bool hasZhTrad = ContainsIgnoreCase(outClean, "發現錯誤") && !ContainsIgnoreCase(outClean, "未發現錯誤") && !ContainsIgnoreCase(outClean, "沒有發現錯誤") && !ContainsIgnoreCase(outClean, "無發現錯誤");
            bool hasZhSimp = ContainsIgnoreCase(outClean, "发现错误") && !ContainsIgnoreCase(outClean, "未发现错误") && !ContainsIgnoreCase(outClean, "没有发现错误") && !ContainsIgnoreCase(outClean, "无发现错误");
            if (hasEn || hasZhTrad || hasZhSimp ||
                ContainsIgnoreCase(outClean, "windows found problems with the file system") ||
                ContainsIgnoreCase(outClean, "found problems with the file system") ||
                ContainsIgnoreCase(outClean, "chkdsk cannot continue in read-only mode") ||
                ContainsIgnoreCase(outClean, "檔案系統有問題") ||
                ContainsIgnoreCase(outClean, "文件系统有问题") ||
                ContainsIgnoreCase(outClean, "唯讀模式中無法繼續") ||
                ContainsIgnoreCase(outClean, "無法在唯讀模式中繼續") ||
                ContainsIgnoreCase(outClean, "无法在只读模式下继续"))
            {
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Warning";
                res.SummaryMessage = string.Format("偵測到 {0} 檔案系統存在邏輯錯誤！本次 CHKDSK 為純唯讀模式，未改動任何資料。強烈建議先備份重要檔案，再由您透過 Windows 官方「檔案總管 → 磁碟內容 → 工具 → 檢查」排程重新開機修復。", driveLabel);
                return res;
            }

            // A clean phrase with exit code 0 and a bare exit code 0 both yield Clean. The two
            // cases differ only in the wording of the summary.
            if (exitCode == 0)
            {
                if (ContainsIgnoreCase(outClean, "found no problems") ||
                    ContainsIgnoreCase(outClean, "no further action is required") ||
                    ContainsIgnoreCase(outClean, "找不到任何問題") ||
                    ContainsIgnoreCase(outClean, "未發現問題") ||
                    ContainsIgnoreCase(outClean, "不需要進一步動作") ||
                    ContainsIgnoreCase(outClean, "未发现问题") ||
                    ContainsIgnoreCase(outClean, "无需采取进一步操作"))
                {
                    res.Success = true;
                    res.RecommendReboot = false;
                    res.Category = "Clean";
                    res.SummaryMessage = string.Format("✅ {0} CHKDSK 唯讀檔案系統檢測完成，Windows 未發現任何檔案系統錯誤或壞軌，不需進一步動作！", driveLabel);
                    return res;
                }
            }

            if (exitCode == 0)
            {
                res.Success = true;
                res.RecommendReboot = false;
                res.Category = "Clean";
                res.SummaryMessage = string.Format("✅ {0} CHKDSK 唯讀檔案系統檢測已完成（結束碼 0），未回報異常錯誤。", driveLabel);
                return res;
            }

            // CHKDSK 結束碼 2 / 3 視為 Warning（需由操作者透過 Windows 官方磁碟檢查工具手動評估修復，絕不自動執行修復）
            if (exitCode == 2 || exitCode == 3)
            {
                // Exit codes 2 and 3 become a Warning and any other non-zero code becomes Error.
                // Neither path starts a repair or asks for a reboot.
                res.Success = false;
                res.RecommendReboot = false;
                res.Category = "Warning";
                res.SummaryMessage = string.Format("CHKDSK 唯讀檢測（{0}）回報磁碟檔案系統需要進一步檢查或清理（結束碼 {1}）。本次為純唯讀模式未改動任何資料，建議先備份重要檔案，再透過 Windows 官方磁碟檢查工具評估修復。", driveLabel, exitCode);
                return res;
            }

            res.Success = false;
            res.RecommendReboot = false;
            res.Category = "Error";
            res.SummaryMessage = string.Format(
                "CHKDSK 唯讀檢測（{0}）未順利完成（結束碼 {1}），請檢視下方執行紀錄。",
                driveLabel,
                exitCode);

            return res;
        }

        /// <summary>
        /// 動態掃描 ProgramData 以定位版本化的 Microsoft Defender 掃描器 MpCmdRun.exe。
        /// 1. 僅採用實際存在且非重新分析點 (reparse point) 的路徑。
        /// 2. 剔除版本號中的細分後綴（例如 4.18.2402.10-0 -> 4.18.2402.10）。
        /// 3. 按照版本降冪（最新版本最優先），無法解析版本時才退回字串降冪排序。
        /// 4. 找不到時退回 Program Files 下的傳統路徑。
        /// </summary>
        public static string LocateDefenderMpCmdRun()
        {
            // Resolves ProgramData and Program Files for the current process and defers to the
            // overload. That overload takes the roots as parameters, so tests can point it at a
            // temporary directory tree.
            string commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return LocateDefenderMpCmdRun(commonApp, programFiles);
        }

        /// <summary>
        /// 動態掃描指定根目錄以定位版本化的 Microsoft Defender 掃描器 MpCmdRun.exe (可安全 DI 測試)。
        /// </summary>
        public static string LocateDefenderMpCmdRun(string programDataRoot, string programFilesRoot)
        {
            // 動態掃描 ProgramData\Microsoft\Windows Defender\Platform 最新子目錄
            if (!string.IsNullOrWhiteSpace(programDataRoot))
            {
                try
                {
                    // The Platform root must exist and pass both reparse checks before its
                    // subfolders are listed. A subfolder qualifies only if it is not itself a
                    // reparse point and directly contains an MpCmdRun.exe that is not one. Its
                    // folder name is parsed into a Version, which may be null.
                    string platformRoot = Path.Combine(programDataRoot, "Microsoft\\Windows Defender\\Platform");
                    if (Directory.Exists(platformRoot) && !SafePathGuard.IsReparsePoint(platformRoot) && !SafePathGuard.HasReparsePointInHierarchy(platformRoot))
                    {
                        string[] subDirs = Directory.GetDirectories(platformRoot);
                        List<VersionedDefenderCandidate> candidates = new List<VersionedDefenderCandidate>();
                        for (int i = 0; i < subDirs.Length; i++)
                        {
                            string sub = subDirs[i];
                            if (SafePathGuard.IsReparsePoint(sub)) continue;
                            string exePath = Path.Combine(sub, "MpCmdRun.exe");
                            if (File.Exists(exePath) && !SafePathGuard.IsReparsePoint(exePath))
                            {
                                // 提取純數字版本片段 (如 "4.18.2405.5-0" -> "4.18.2405.5")，濾除後面 -0 等細微後綴
                                string folderName = Path.GetFileName(sub) ?? string.Empty;
                                Version parsedVer = ParseDefenderFolderVersion(folderName);
                                candidates.Add(new VersionedDefenderCandidate
                                {
                                    FolderName = folderName,
                                    ParsedVersion = parsedVer,
                                    ExePath = exePath
                                });
                            }
                        }

                        // 依版本比較，優先選取最高版本
                        candidates.Sort(delegate (VersionedDefenderCandidate a, VersionedDefenderCandidate b)
                        {
                            if (a.ParsedVersion != null && b.ParsedVersion != null)
                            {
                                int cmp = b.ParsedVersion.CompareTo(a.ParsedVersion);
                                if (cmp != 0) return cmp;
                            }
                            else if (a.ParsedVersion != null)
                            {
                                return -1;
                            }
                            else if (b.ParsedVersion != null)
                            {
                                return 1;
                            }
                            // 若無法解析版本，退回字串降冪排序
                            return string.Compare(b.FolderName, a.FolderName, StringComparison.OrdinalIgnoreCase);
                        });

                        // The first candidate in sorted order whose whole path passes the
                        // hierarchy reparse check wins. If none passes, or an exception occurs
                        // while scanning, the method falls through to the Program Files location.
                        for (int i = 0; i < candidates.Count; i++)
                        {
                            // 確認路徑階層中沒有重新分析點
                            if (!SafePathGuard.HasReparsePointInHierarchy(candidates[i].ExePath))
                            {
                                return candidates[i].ExePath;
                            }
                        }
                    }
                }
                catch { }
            }

            // 退回嘗試 Program Files 下的傳統路徑作為備援
            if (!string.IsNullOrWhiteSpace(programFilesRoot))
            {
                try
                {
                    // The fallback is Program Files\Windows Defender\MpCmdRun.exe, with the same
                    // existence and reparse checks. When both roots fail the result is an empty
                    // string, never null.
                    string legacyPath = Path.Combine(programFilesRoot, "Windows Defender\\MpCmdRun.exe");
                    if (File.Exists(legacyPath) && !SafePathGuard.IsReparsePoint(legacyPath) && !SafePathGuard.HasReparsePointInHierarchy(legacyPath))
                    {
                        return legacyPath;
                    }
                }
                catch { }
            }

            return string.Empty;
        }

        /// <summary>
        /// 解析 Windows Defender 子目錄名稱中的數字版本片段。
        /// 例如: "4.18.2405.5-0" -> "4.18.2405.5", "4.18.24050.4" -> "4.18.24050.4"
        /// </summary>
        private static Version ParseDefenderFolderVersion(string folderName)
        {
            // Cuts at the first hyphen only when it is not the first character, then relies on
            // Version.TryParse, which needs two to four numeric parts. "4.18.2405.5-0" gives
            // 4.18.2405.5, while "4" or "abc" give null, and such folders sort after every parsed
            // one.
            if (string.IsNullOrWhiteSpace(folderName)) return null;
            string clean = folderName.Trim();

            // 濾除 Defender 特有後綴 (如 -0, -1, -2)
            int dashIdx = clean.IndexOf('-');
            if (dashIdx > 0)
            {
                clean = clean.Substring(0, dashIdx);
            }

            Version v;
            if (Version.TryParse(clean, out v))
            {
                return v;
            }

            return null;
        }

        /// <summary>
        /// Holds one qualifying Platform subfolder: the raw folder name for the fallback string
        /// sort, the parsed version or null, and the full MpCmdRun.exe path returned when this
        /// candidate wins.
        /// </summary>
        private class VersionedDefenderCandidate
        {
            public string FolderName;
            public Version ParsedVersion;
            public string ExePath;
        }

        
        // 預先編譯：精確偵測英文語系 Defender 威脅發現統計行
        private static readonly Regex DefenderThreatsFoundRegex = new Regex(
            @"found\s+[1-9]\d*\s+threats?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：精確偵測中文語系 Defender 威脅發現統計行
        private static readonly Regex DefenderZhThreatsFoundRegex = new Regex(
            @"(?:發現|发现)\s*[1-9]\d*\s*(?:個|个)?[^.\r\n]{0,20}(?:威脅|威胁)",
            RegexOptions.Compiled);

        // 預先編譯：精確偵測 Defender 未發現威脅的乾淨掃描行
        private static readonly Regex DefenderNoThreatsRegex = new Regex(
            @"found\s+(?:no|0)\s+threats?|未(?:發現|发现)任何(?:惡意)?(?:威脅|威胁)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：精確偵測 Defender 服務未啟動錯誤 (hr=0x8050800c / hr=0x800106ba / hr=0x80070422 / not running)
        private static readonly Regex DefenderDisabledErrorRegex = new Regex(
            @"(?:hr\s*=\s*0x(?:8050800c|800106ba|80070422)|service\s+is\s+not\s+running|服務尚未啟動|服务尚未启动)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：精確偵測 MpCmdRun 一般命令列失敗 (CmdTool: Failed / hr=0x...)
        private static readonly Regex DefenderGenericCmdFailRegex = new Regex(
            @"(?:CmdTool\s*:\s*Failed|hr\s*=\s*0x[0-9a-f]{4,8})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：英文語系 CHKDSK 壞軌／壞叢集統計行（數量大於 0）
        private static readonly Regex ChkdskBadSectorsEnRegex = new Regex(
            @"(?<![\d,])([1-9][\d,]*)\s*(?:KB|MB|GB|bytes?)?\s+(?:in\s+)?bad\s+(?:sectors?|clusters?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：中文語系 CHKDSK 壞軌統計行（數量在前）
        private static readonly Regex ChkdskBadSectorsZhBeforeRegex = new Regex(
            @"(?<![\d,])([1-9][\d,]*)\s*(?:KB|MB|GB|位元組|個|个)?\s*(?:在)?(?:損毀的磁區|磁區損毀|损坏的扇区|壞軌|坏道|壞磁區|坏扇区)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 預先編譯：中文語系 CHKDSK 壞軌統計行（數量在後）
        private static readonly Regex ChkdskBadSectorsZhAfterRegex = new Regex(
            @"(?:損毀的磁區|磁區損毀|损坏的扇区|壞軌|坏道|壞磁區|坏扇区)[^.。，,；;\r\n]{0,20}?(?<![\d,])([1-9][\d,]*)\s*(?:KB|MB|GB|位元組|個|个)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 安全停止並確保可以還原的 Windows 服務工具
        private static bool StopServiceIfRunningDefault(string serviceName)
        {
            // Stops only a service that is Running or StartPending, then waits up to 15 seconds
            // for Stopped. It returns true even when that wait times out, so the caller still
            // records the service and tries to restart it. A service in any other state returns
            // false and is left alone. Errors from opening or stopping the service propagate to
            // the caller.
            using (ServiceController sc = new ServiceController(serviceName))
            {
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                {
                    sc.Stop();
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // 超時繼續
                    }
                    return true;
                }
            }
            return false;
        }

        // 啟動並等待 Windows 服務的工具
        private static bool StartServiceDefault(string serviceName)
        {
            // A service that is still stopping gets up to 60 seconds to reach Stopped, and its
            // status is then refreshed. A Stopped service is started and must reach Running within
            // 15 seconds; otherwise WaitForStatus throws and the caller records a failure. An
            // already Running service returns true; any other state returns false.
            using (ServiceController sc = new ServiceController(serviceName))
            {
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    }
                    catch (System.ServiceProcess.TimeoutException) { }
                    sc.Refresh();
                }

                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    return true;
                }
                return sc.Status == ServiceControllerStatus.Running;
            }
        }

        private static string CombineToolOutput(CommandResult cmd)
        {
            // Returns stdout alone, stderr alone, or both joined by a newline with stdout first. A
            // null result or two empty streams give an empty string, so the translators never
            // receive null.
            if (cmd == null) return string.Empty;
            string o = cmd.StandardOutput ?? string.Empty;
            string e = cmd.StandardError ?? string.Empty;
            if (string.IsNullOrEmpty(e)) return o;
            if (string.IsNullOrEmpty(o)) return e;
            return o + Environment.NewLine + e;
        }

        private static string NormalizeMultilineOutput(string rawOutput)
        {
            // Unlike NormalizeToolOutput, this removes only NUL characters and keeps line breaks,
            // carriage returns and whitespace. Phrase matching in the translators therefore sees
            // the full text, including progress redraws that NormalizeToolOutput would collapse.
            if (string.IsNullOrEmpty(rawOutput)) return string.Empty;
            StringBuilder clean = new StringBuilder(rawOutput.Length);
            for (int i = 0; i < rawOutput.Length; i++)
            {
                char c = rawOutput[i];
                if (c == '\0') continue;
                clean.Append(c);
            }
            return clean.ToString();
        }

        private static bool ContainsIgnoreCase(string source, string keyword)
        {
            // Ordinal, case-insensitive substring search. An empty source or keyword returns
            // false, so empty output can never satisfy a phrase check.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(keyword)) return false;
            return source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void EmitLog(List<string> logs, Action<string> onProgressLine, string line)
        {
            // Empty lines are dropped before they reach either sink. The list is locked while
            // adding, so additions from more than one thread cannot interleave. Exceptions thrown
            // by the progress callback are swallowed, so a failing listener never aborts the tool
            // run.
            if (string.IsNullOrEmpty(line)) return;
            if (logs != null)
            {
                lock (logs)
                {
                    logs.Add(line);
                }
            }
            if (onProgressLine != null)
            {
                try
                {
                    onProgressLine(line);
                }
                catch { }
            }
        }

        private static string FormatBytes(long bytes)
        {
            // Steps by 1024, with one decimal for KB and MB and two for GB: 512 gives "512 B",
            // 1536 gives "1.5 KB", 3221225472 gives "3.00 GB". The decimal separator follows the
            // current culture.
            if (bytes < 1024) return bytes + " B";
            double kb = (double)bytes / 1024;
            if (kb < 1024) return string.Format("{0:F1} KB", kb);
            double mb = kb / 1024;
            if (mb < 1024) return string.Format("{0:F1} MB", mb);
            double gb = mb / 1024;
            return string.Format("{0:F2} GB", gb);
        }
    }
}
