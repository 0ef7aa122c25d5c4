/*
 * Frees physical memory by asking Windows to empty the working sets of running processes, then
 * reports how much available memory rose. ExecuteSafeBoost reads memory status, walks a snapshot
 * of all processes, filters each through IsSafeToTrimProcess, and trims those it can open. It then
 * trims its own process after a garbage collection, reads memory status again, and fills a
 * MemoryBoostResult. ComputeUsedPercent turns each status reading into a used percentage. No
 * process is closed; only its resident pages are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using PelviMex.Core.SystemUtil;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Before and after snapshot of one boost run; the numeric fields stay zero when memory status
    /// could not be read, and SummaryMessage starts empty rather than null.
    /// </summary>
    public class MemoryBoostResult
    {
        public bool Success { get; set; }
        public double BeforeUsedPercent { get; set; }
        public double AfterUsedPercent { get; set; }
        public double BeforeAvailGB { get; set; }
        public double AfterAvailGB { get; set; }
        public double ReclaimedMB { get; set; }
        public int TrimmedProcesses { get; set; }
        public string SummaryMessage { get; set; }

        public MemoryBoostResult()
        {
            SummaryMessage = string.Empty;
        }
    }

    public static class MemoryBoostService
    {
        /// <summary>
        /// Matched case-insensitively against bare names without ".exe", the form
        /// Process.ProcessName returns; any process named here is never trimmed.
        /// </summary>
        private static readonly HashSet<string> CriticalExcludedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Idle", "System", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
            "Memory Compression", "MsMpEng", "NisSrv", "dwm", "audiodg", "svchost", "SecurityHealthService",
            "fontdrvhost", "ekrn", "avp", "avpui", "ksde", "ksdeui", "klnagent", "kavfs", "klwtblfs",
            "egui", "avastui", "avgui", "TMBMSRV", "explorer", "ctfmon", "TextInputHost", "SearchHost", "MsSense",
            "chrome", "msedge", "msedgewebview2", "firefox", "brave"
        };

        /// <summary>
        /// Returns false for null, blank or excluded names. For example, " Explorer.EXE " is
        /// trimmed to "Explorer.EXE", loses its suffix to become "Explorer", matches "explorer" in
        /// the set, and so gives false.
        /// </summary>
        public static bool IsSafeToTrimProcess(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }

            var normalized = processName.Trim();
            if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4).Trim();
            }

            // Catches a name that was only ".exe", which is empty after the suffix is removed.
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            return !CriticalExcludedProcesses.Contains(normalized);
        }

        /// <summary>
        /// Never throws: any exception escaping the main steps is caught below and turned into
        /// Success = false with the exception text in SummaryMessage.
        /// </summary>
        public static MemoryBoostResult ExecuteSafeBoost()
        {
            var result = new MemoryBoostResult();

            try
            {
                ulong totalBefore;
                ulong availBefore;
                uint loadBefore;
                // hadStatus is kept so that ReclaimedMB is computed only when both the before and
                // after readings succeeded.
                bool hadStatus = NativeMethods.TryGetMemoryStatus(out totalBefore, out availBefore, out loadBefore);
                if (hadStatus)
                {
                    // Bytes to GiB rounded to two places, e.g. 4294967296 bytes gives 4.00.
                    result.BeforeAvailGB = Math.Round(availBefore / (1024.0 * 1024.0 * 1024.0), 2);
                    result.BeforeUsedPercent = ComputeUsedPercent(totalBefore, availBefore, loadBefore);
                }

                // The own process id is skipped in the loop and trimmed separately after the
                // garbage collection below.
                int currentPid = 0;
                using (Process me = Process.GetCurrentProcess())
                {
                    currentPid = me.Id;
                }

                int trimmed = 0;

                // Every element of this snapshot is disposed in the outer finally, even when the
                // loop is left early.
                Process[] processes = Process.GetProcesses();
                try
                {
                    // The handle is opened with only the rights EmptyWorkingSet needs: quota
                    // change and limited query.
                    const uint PROCESS_SET_QUOTA = 0x0100;
                    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

                    for (int i = 0; i < processes.Length; i++)
                    {
                        Process proc = processes[i];
                        if (proc == null)
                        {
                            continue;
                        }

                        IntPtr handle = IntPtr.Zero;
                        // A per-process try, so a process that has exited or denies access is
                        // skipped without ending the loop; any opened handle is always closed in
                        // the finally.
                        try
                        {
                            int pid = proc.Id;
                            if (pid == currentPid)
                            {
                                continue;
                            }

                            string procName = proc.ProcessName;
                            if (!IsSafeToTrimProcess(procName))
                            {
                                continue;
                            }

                            handle = NativeMethods.OpenProcess(PROCESS_SET_QUOTA | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                            // OpenProcess returns zero when access is refused; such processes are
                            // skipped and not counted.
                            if (handle != IntPtr.Zero)
                            {
                                if (NativeMethods.EmptyWorkingSet(handle))
                                {
                                    trimmed++;
                                }
                            }
                        }
                        catch
                        {
                            // Skip processes we cannot access (System, protected, etc.) without breaking the pipeline.
                        }
                        finally
                        {
                            if (handle != IntPtr.Zero)
                            {
                                try
                                {
                                    NativeMethods.CloseHandle(handle);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                finally
                {
                    for (int i = 0; i < processes.Length; i++)
                    {
                        if (processes[i] != null)
                        {
                            try
                            {
                                processes[i].Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                try
                {
                    // Collects managed garbage and runs finalizers before trimming this process,
                    // so freed managed memory is not paged back in. A successful self-trim is
                    // added to the same counter as the other processes.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    using (Process me = Process.GetCurrentProcess())
                    {
                        if (NativeMethods.EmptyWorkingSet(me.Handle))
                        {
                            trimmed++;
                        }
                    }
                }
                catch
                {
                }

                // Waits briefly before the second status read.
                Thread.Sleep(250);

                ulong totalAfter;
                ulong availAfter;
                uint loadAfter;
                if (NativeMethods.TryGetMemoryStatus(out totalAfter, out availAfter, out loadAfter))
                {
                    result.AfterAvailGB = Math.Round(availAfter / (1024.0 * 1024.0 * 1024.0), 2);
                    result.AfterUsedPercent = ComputeUsedPercent(totalAfter, availAfter, loadAfter);

                    if (hadStatus)
                    {
                        // Reclaimed memory is the rise in available bytes, clamped at zero when
                        // availability fell. For example, 4096 MB before and 4352 MB after gives
                        // 256.0.
                        double freedBytes = availAfter > availBefore ? (double)(availAfter - availBefore) : 0.0;
                        result.ReclaimedMB = Math.Round(freedBytes / (1024.0 * 1024.0), 1);
                    }
                    else
                    {
                        result.ReclaimedMB = 0;
                    }
                }
                else
                {
                    // With no second reading, the after values copy the before values, so the
                    // result shows no change.
                    result.AfterAvailGB = result.BeforeAvailGB;
                    result.AfterUsedPercent = result.BeforeUsedPercent;
                    result.ReclaimedMB = 0;
                }

                result.TrimmedProcesses = trimmed;
                // Success is true even when nothing was trimmed; only an exception in the outer
                // try sets it false.
                result.Success = true;

                // At 5 MB or more the message reports the count and the freed amount; below that
                // it reports only the count and current free memory.
                if (result.ReclaimedMB >= 5.0)
                {
                    result.SummaryMessage = string.Format(
                        "已完成記憶體即時加速！已安全整理 {0} 個背景程式工作集，釋放約 {1:F0} MB 可用記憶體（目前可用 {2:F2} GB，未關閉任何視窗）。",
                        trimmed,
                        result.ReclaimedMB,
                        result.AfterAvailGB);
                }
                else
                {
                    result.SummaryMessage = string.Format(
                        "已完成記憶體工作集整理（共整理 {0} 個程式，目前可用 {1:F2} GB），目前系統記憶體已處於流暢狀態。",
                        trimmed,
                        result.AfterAvailGB);
                }
            }
            catch (Exception ex)
            {
                // The partial result fields stay as set before the exception.
                result.Success = false;
                result.SummaryMessage = "記憶體工作集整理略過：" + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Used share from total and available bytes, clamped to 0–100 and rounded to one place.
        /// For example, 16 GiB total and 4 GiB available gives 75.0.
        /// </summary>
        private static double ComputeUsedPercent(ulong totalBytes, ulong availBytes, uint fallbackLoad)
        {
            if (totalBytes > 0)
            {
                ulong used = totalBytes >= availBytes ? totalBytes - availBytes : 0;
                double pct = (double)used / totalBytes * 100.0;
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                return Math.Round(pct, 1);
            }

            // With no total, the reported load is used when it is a valid percentage, and anything
            // above 100 becomes 100.
            if (fallbackLoad <= 100)
            {
                return fallbackLoad;
            }

            return 100.0;
        }
    }
}
