/*
 * Runs one complete health check and assembles a HealthReport from it. Kernel load and memory
 * pressure are sampled first on the calling thread. Six independent scan tasks then run at once.
 * Each task writes only its own result variables and its own warning list, so no locking is
 * needed, and nothing is read until Task.WaitAll returns. A task whose scanner throws leaves its
 * result null and adds a warning, and assembly replaces every null with an empty object. The
 * report is then finished in a fixed order: event reconciliation, reclaimable total, optimization
 * rules, counts, and finally the score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using PelviMex.Core.Engine;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    public class HealthScanCoordinator
    {
        /// <summary>非同步執行完整健檢。</summary>
        public Task<HealthReport> RunFullScanAsync(IProgress<string> progress)
        {
            // Task.Run moves the whole blocking scan, including its Task.WaitAll calls, onto a
            // pool thread, so the caller only awaits the returned task; every progress message is
            // therefore reported from that background thread.
            return Task.Run(() => RunFullScanSync(progress));
        }

        /// <summary>
        /// Blocks until every scan task has finished. Exceptions thrown by the scanners inside the
        /// tasks become ScanWarnings entries instead of escaping from this method.
        /// </summary>
        public HealthReport RunFullScanSync(IProgress<string> progress)
        {
            // Both timestamps come from DateTime.Now; the UTC one is converted first, and its
            // trailing Z is literal text in the format string.
            var report = new HealthReport
            {
                ScanTimeLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ScanTimeUtc = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };
            report.IsElevated = ElevationService.IsAdministrator();

            // The kernel and memory samples are taken synchronously here, before any scan task is
            // started, so they are not measured while the parallel scans are running.
            ReportProgress(progress, "正在取樣核心態負載與記憶體提交狀態...");

            // HiddenCulprits (kernel load & memory pressure).
            var kernelLoad = SystemMonitorService.SampleKernelLoadSnapshot(350);
            var memPressure = SystemMonitorService.SampleMemoryPressure();

            ReportProgress(progress, "正在同步檢查硬體規格、事件記錄、開機項目與磁碟空間...");
            // One warning list per task, and each list is touched only by the task that owns it
            // until WaitAll returns, which is why a plain List<string> is enough. They are merged
            // later in a fixed order, so warning order never depends on which task finished first.
            var hwWarnings = new List<string>();
            var evWarnings = new List<string>();
            var stWarnings = new List<string>();
            var svcWarnings = new List<string>();
            var diskWarnings = new List<string>();
            var hotspotWarnings = new List<string>();
            var largeFileWarnings = new List<string>();
            var appWarnings = new List<string>();

            // Captured by the task lambdas. Each is assigned by exactly one task and stays null if
            // that task's scanner throws before assigning it.
            HardwareInfo hwInfo = null;
            List<CpuBurnerProcessItem> topCpuBurners = null;
            DwmHealthDiagnosis dwmHealth = null;
            List<EventFinding> evFindings = null;
            List<CrashLoopItem> crashLoops = null;
            List<StartupItem> stItems = null;
            List<ServiceStatusItem> svcItems = null;
            List<JunkCategory> junkCats = null;
            List<StorageHotspotItem> hotspots = null;
            List<LargeFileItem> largeFiles = null;
            List<InstalledAppItem> installedApps = null;

            var hwTask = Task.Run(() =>
            {
                try
                {
                    var scanner = new HardwareScanner();
                    // One call fills three results: the hardware info plus the CPU-burner and DWM
                    // outputs used for the hidden-culprit section.
                    hwInfo = scanner.Scan(hwWarnings, out topCpuBurners, out dwmHealth);
                }
                catch (Exception ex)
                {
                    hwWarnings.Add("硬體掃描發生異常已略過：" + ex.Message);
                }
            });

            var evTask = Task.Run(() =>
            {
                try
                {
                    var scanner = new EventLogScanner();
                    // Also yields the crash loops through the out parameter, which go into
                    // HiddenCulprits rather than EventFindings.
                    evFindings = scanner.ScanRecent14Days(evWarnings, out crashLoops);
                }
                catch (Exception ex)
                {
                    evWarnings.Add("系統事件掃描發生異常已略過：" + ex.Message);
                }
            });

            var stTask = Task.Run(() =>
            {
                try
                {
                    var scanner = new StartupScanner();
                    stItems = scanner.Scan(stWarnings);
                }
                catch (Exception ex)
                {
                    stWarnings.Add("開機項目掃描發生異常已略過：" + ex.Message);
                }
            });

            var svcTask = Task.Run(() =>
            {
                try
                {
                    var scanner = new ServiceScanner();
                    svcItems = scanner.Scan(svcWarnings);
                }
                catch (Exception ex)
                {
                    svcWarnings.Add("系統服務掃描發生異常已略過：" + ex.Message);
                }
            });

            // Runs in two stages: the junk categories come first because the hotspot scan takes
            // them as input, then hotspots and large files run in parallel. If the junk scan
            // throws, junkCats is still null when it is passed to StorageHotspotScanner.Scan.
            var diskTask = Task.Run(() =>
            {
                try
                {
                    var cleaner = new JunkCleanerService();
                    junkCats = cleaner.ScanAllCategories();
                }
                catch (Exception ex)
                {
                    diskWarnings.Add("暫存檔案掃描發生異常已略過：" + ex.Message);
                }

                var hTask = Task.Run(() =>
                {
                    try { hotspots = StorageHotspotScanner.Scan(junkCats); }
                    catch (Exception ex) { hotspotWarnings.Add("空間熱點掃描發生異常已略過：" + ex.Message); }
                });
                var fTask = Task.Run(() =>
                {
                    try { largeFiles = StorageHotspotScanner.ScanLargeUserFiles(8, StorageHotspotScanner.DefaultLargeFileMinBytes); }
                    catch (Exception ex) { largeFileWarnings.Add("大型檔案掃描發生異常已略過：" + ex.Message); }
                });
                // Waiting here keeps diskTask alive until both inner tasks end, so the outer
                // WaitAll also covers hotspots and largeFiles.
                Task.WaitAll(hTask, fTask);
            });

            var appTask = Task.Run(() =>
            {
                try
                {
                    installedApps = InstalledAppScanner.ScanTopApps(20);
                }
                catch (Exception ex)
                {
                    appWarnings.Add("已安裝大型軟體掃描發生異常已略過：" + ex.Message);
                }
            });

            // The captured variables are read only after this barrier.
            Task.WaitAll(hwTask, evTask, stTask, svcTask, diskTask, appTask);

            // Assemble into partial-failure-immune report container
            report.Hardware = hwInfo ?? new HardwareInfo();
            // Like Hardware, each list falls back to an empty instance, so a failed scan shows up
            // as an empty section plus a warning, never as null.
            report.EventFindings = evFindings ?? new List<EventFinding>();
            report.StartupItems = stItems ?? new List<StartupItem>();
            report.Services = svcItems ?? new List<ServiceStatusItem>();
            report.JunkCategories = junkCats ?? new List<JunkCategory>();
            report.StorageHotspots = hotspots ?? new List<StorageHotspotItem>();
            report.LargeFiles = largeFiles ?? new List<LargeFileItem>();
            report.InstalledApps = installedApps ?? new List<InstalledAppItem>();

            report.HiddenCulprits = new HiddenCulpritReport
            {
                KernelLoad = kernelLoad ?? new KernelLoadDiagnosis(),
                TopCpuBurners = topCpuBurners ?? new List<CpuBurnerProcessItem>(),
                CrashLoops = crashLoops ?? new List<CrashLoopItem>(),
                MemoryPressure = memPressure ?? new MemoryPressureDiagnosis(),
                DwmHealth = dwmHealth ?? new DwmHealthDiagnosis()
            };
            report.HiddenCulprits.RecalculateSummary();           // must recompute after adding children

            // Soft-fail isolation tracking
            report.ScanWarnings.AddRange(hwWarnings);
            report.ScanWarnings.AddRange(evWarnings);
            report.ScanWarnings.AddRange(stWarnings);
            report.ScanWarnings.AddRange(svcWarnings);
            report.ScanWarnings.AddRange(diskWarnings);
            report.ScanWarnings.AddRange(hotspotWarnings);
            report.ScanWarnings.AddRange(largeFileWarnings);
            report.ScanWarnings.AddRange(appWarnings);

            // Cross-reference event findings with current hardware and service state.
            EventLogScanner.ReconcileWithSystemState(report.EventFindings, report.Hardware, report.Services);

            // Sums EstimatedBytes only over categories marked DefaultSelected. For example, a
            // selected category of 300,000,000 and an unselected one of 120,000,000 give
            // 300,000,000. An empty list yields 0.
            long totalRec = 0;
            for (int ji = 0; ji < report.JunkCategories.Count; ji++)
            {
                if (report.JunkCategories[ji].DefaultSelected) totalRec += report.JunkCategories[ji].EstimatedBytes;
            }
            report.TotalReclaimableBytes = totalRec;

            ReportProgress(progress, "正在評估安全修復建議與計算電腦健康評分...");

            // 5. OptimizationRules (Must run BEFORE HealthScore)
            report.OptimizationItems = OptimizationRuleEngine.Evaluate(
                report.Hardware,
                report.EventFindings,
                report.StartupItems,
                report.Services
            );

            // Every optimization item is counted exactly once, as protected or as actionable, so
            // the two counts add up to OptimizationItems.Count.
            int actionableCount = 0;
            int protectedCount = 0;
            for (int o = 0; o < report.OptimizationItems.Count; o++)
            {
                if (report.OptimizationItems[o].IsProtected) protectedCount++;
                else actionableCount++;
            }
            report.ActionableOptimizationCount = actionableCount;
            report.ProtectedItemCount = protectedCount;

            // 6. HealthScore (Must run LAST)
            var scoreResult = HealthScoreCalculator.Calculate(
                report.Hardware,
                report.EventFindings,
                report.StartupItems,
                report.JunkCategories,
                report.OptimizationItems
            );
            // Calculate receives neither Services nor HiddenCulprits, so services influence the
            // score only through the optimization items derived above, and hidden culprits not at
            // all.
            report.Score = scoreResult.Score;
            report.Grade = scoreResult.Grade;
            report.GradeLabel = scoreResult.GradeLabel;
            report.HeadlineSummary = scoreResult.HeadlineSummary;
            report.Deductions = scoreResult.Deductions;

            ReportProgress(progress, "健檢完成！");
            return report;
        }

        /// <summary>
        /// Lets callers pass no progress sink at all.
        /// </summary>
        private static void ReportProgress(IProgress<string> progress, string message)
        {
            if (progress != null) progress.Report(message);
        }
    }
}
