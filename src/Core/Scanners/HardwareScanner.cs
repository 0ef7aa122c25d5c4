/*
 * Collects a one-shot, read-only snapshot of the machine into a HardwareInfo through Scan, which
 * runs the sub-scanners one after another and also returns the top CPU-time processes and a
 * dwm.exe diagnosis. Each sub-scanner queries WMI with five-second timeouts and falls back to the
 * registry, Environment, DriveInfo or SystemUtil helpers when a query fails or returns nothing.
 * Failures become text in the caller's warnings list instead of exceptions. Order matters:
 * ScanOperatingSystem sets TotalMemoryMB before ScanRamSlots reads it, and ScanGpu fills GpuNames
 * and HasAmdGpu before ScanSystemConfigRegistry uses them. The public Build, Format, Classify,
 * Rank, Match and Normalize helpers work only on the values passed to them, so they can run
 * without WMI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    /// <summary>
    /// 硬體掃描器：整合 WMI 系統查詢 (CIM)，包含作業系統、CPU、GPU、RAM、電池、磁碟，
    /// 以及系統登錄設定、隱私廣告選項與 AMD 顯卡特定登錄機碼。
    /// </summary>
    public class HardwareScanner
    {
        /// <summary>
        /// Per-physical-disk record that ScanDrives keys by disk number. The constructor uses -1
        /// for every numeric field to mean "not reported", and FormatDriveReliabilityText skips
        /// negative values. HealthStatus starts as "Healthy", so a disk with no health data is
        /// shown as healthy, and MediaType starts as "Unknown", which later triggers the
        /// NoSeekPenalty probe.
        /// </summary>
        private class PhysicalDiskMeta
        {
            public string MediaType;
            public string HealthStatus;
            public bool IsSsd;
            public int TemperatureC;
            public int WearPercent;
            public int PowerOnHours;
            public long ReadErrorsUncorrected;

            public PhysicalDiskMeta()
            {
                MediaType = "Unknown";
                HealthStatus = "Healthy";
                TemperatureC = -1;
                WearPercent = -1;
                PowerOnHours = -1;
                ReadErrorsUncorrected = -1L;
            }
        }

        /// <summary>
        /// Running total for one process name: how many instances were seen and the sum of their
        /// working sets in bytes. ScanProcessDiagnostics sorts these totals to build the memory
        /// ranking.
        /// </summary>
        private class ProcessMemoryAggregate
        {
            public string Name;
            public int Count;
            public long TotalBytes;
        }

        /// <summary>
        /// Accepts registry subkey names made of exactly four digits, such as "0000" or "0012".
        /// ScanSystemConfigRegistry skips any other subkey under the display class key.
        /// </summary>
        private static readonly Regex FourDigitKeyRegex =
            new Regex(@"^\d{4}$", RegexOptions.Compiled);

        /// <summary>
        /// Captures the quoted DeviceID value inside a WMI association reference. For example, a
        /// reference ending in DeviceID="Disk #0, Partition #1" yields Disk #0, Partition #1.
        /// </summary>
        private static readonly Regex WmiDeviceIdRegex =
            new Regex(@"DeviceID=""([^""]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Pulls the disk index out of a partition id such as "Disk #2, Partition #0", which gives
        /// 2. Whitespace between "Disk" and "#" is optional, and case is ignored.
        /// </summary>
        private static readonly Regex DiskNumberRegex =
            new Regex(@"Disk\s*#(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads the trailing number of a physical drive path; PHYSICALDRIVE1 gives 1.
        /// PopulateDriveToDiskFallback uses it on the antecedent of a disk-to-partition
        /// association.
        /// </summary>
        private static readonly Regex PhysicalDriveRegex =
            new Regex(@"PHYSICALDRIVE(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Convenience overload that runs the full scan and throws away the CPU-burner list and the
        /// dwm diagnosis.
        /// </summary>
        public HardwareInfo Scan(List<string> warnings)
        {
            List<CpuBurnerProcessItem> unusedTopCpuBurners;
            DwmHealthDiagnosis unusedDwmHealth;
            return Scan(warnings, out unusedTopCpuBurners, out unusedDwmHealth);
        }

        /// <summary>快照一個檢測流程內的所有硬體資訊，行程記憶體、CPU 耗時與 dwm.exe 狀態共用同一次行程快照。</summary>
        public HardwareInfo Scan(List<string> warnings, out List<CpuBurnerProcessItem> topCpuBurners, out DwmHealthDiagnosis dwmHealth)
        {
            // Every step runs on the calling thread and catches its own failures, so an
            // unsupported WMI class only adds a warning and leaves that part of info at its
            // defaults. warnings may be null; each step checks before adding.
            HardwareInfo info = new HardwareInfo();
            info.MachineName = System.Environment.MachineName;

            // 1. OS 系統資訊
            ScanOperatingSystem(info, warnings);

            // 2. 實體 RAM 插槽用量 (WMI) + 高耗記憶體行程（Snapshot 一次性遍歷）
            ScanRamSlots(info, warnings);
            // One process snapshot with a fixed top count of 5 feeds three outputs, so the memory
            // list, the CPU list and the dwm figures all describe the same moment.
            var snapshot = ScanProcessDiagnostics(5);
            info.TopMemoryProcesses = snapshot.TopMemoryProcesses;
            topCpuBurners = snapshot.TopCpuBurners;
            dwmHealth = snapshot.DwmHealth;

            // 3. 筆電電池健康度與老化比對 (Win32_Battery & BatteryStaticData)
            ScanBatteryHealth(info, warnings);

            // 4. CPU 資訊
            ScanCpu(info, warnings);

            // 5. GPU/Video Controllers
            ScanGpu(info, warnings);

            // 6. 硬碟與分割區狀態 SMART 健檢 (Get-PhysicalDisk & Partitions)
            ScanDrives(info, warnings);

            // 7. 系統登錄設定、隱私廣告與內容遞送優化偵測、AMD 顯卡 EnableUlps (Class Key 掃描)
            ScanSystemConfigRegistry(info, warnings);

            // 8. PCIe ASPM 電池模式唯讀偵測
            ScanPowerAspm(info, warnings);

            return info;
        }

        /// <summary>
        /// Builds a searcher for the local root\cimv2 namespace. Enumeration and connection are
        /// each limited to five seconds, so an unresponsive WMI service costs bounded time per
        /// query instead of hanging the scan.
        /// </summary>
        private static ManagementObjectSearcher CreateWmiSearcher(string wql)
        {
            EnumerationOptions options = new EnumerationOptions();
            options.Timeout = System.TimeSpan.FromSeconds(5);
            // ReturnImmediately gives semisynchronous enumeration: Get returns at once and rows
            // are fetched as the foreach advances. Each fetch is bounded by Timeout, and a timeout
            // surfaces as an exception inside the caller's loop.
            options.ReturnImmediately = true;

            // The scope is not connected explicitly; the first Get connects it, so connection
            // errors appear at Get inside the caller's try.
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Options.Timeout = System.TimeSpan.FromSeconds(5);
            return new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
        }

        /// <summary>
        /// Overload for other namespaces such as root\WMI and the Storage namespace. The caller
        /// creates, times and connects the scope, so a connection failure is raised before any
        /// query runs.
        /// </summary>
        private static ManagementObjectSearcher CreateWmiSearcher(ManagementScope scope, string wql)
        {
            EnumerationOptions options = new EnumerationOptions();
            options.Timeout = System.TimeSpan.FromSeconds(5);
            options.ReturnImmediately = true;
            return new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
        }

        // ---------------------------------------------------------------------
        // 子掃描區塊實作
        // ---------------------------------------------------------------------

        private static void ScanRamSlots(HardwareInfo info, List<string> warnings)
        {
            try
            {
                // totalSlots sums MemoryDevices over every returned memory array.
                // wmiSlotQuerySuccessCount counts rows from the filtered query, so the code can
                // tell "no rows" apart from "rows reporting zero slots".
                int totalSlots = 0;
                int wmiSlotQuerySuccessCount = 0;

                // 1. 優先偵測實體插槽總數：Win32_PhysicalMemoryArray (MemoryDevices)
                try
                {
                    // The first query keeps only arrays whose Use property is 3. If it returns no
                    // rows or no positive slot count, the unfiltered query below runs instead.
                    using (ManagementObjectSearcher searcherArray = CreateWmiSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use = 3"))
                    {
                        using (ManagementObjectCollection collectionArray = searcherArray.Get())
                        {
                            foreach (ManagementObject obj in collectionArray)
                            {
                                using (obj)
                                {
                                    wmiSlotQuerySuccessCount++;
                                    int devices = SafeGetInt(obj, "MemoryDevices");
                                    if (devices > 0) totalSlots += devices;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Resetting both values here means a failure partway through enumeration
                    // cannot leave a partial sum behind, and it forces the unfiltered query to
                    // run.
                    wmiSlotQuerySuccessCount = 0;
                    totalSlots = 0;
                }

                if (wmiSlotQuerySuccessCount == 0 || totalSlots == 0)
                {
                    // This fallback query has no try of its own. If it throws, the outer catch
                    // drops everything and stores an empty RamSlotInfo with a warning, even if the
                    // module query would have worked.
                    using (ManagementObjectSearcher searcherArray = CreateWmiSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
                    {
                        using (ManagementObjectCollection collectionArray = searcherArray.Get())
                        {
                            foreach (ManagementObject obj in collectionArray)
                            {
                                using (obj)
                                {
                                    int devices = SafeGetInt(obj, "MemoryDevices");
                                    if (devices > 0) totalSlots += devices;
                                }
                            }
                        }
                    }
                }

                // 2. 偵測每個實體記憶體條的容量：Win32_PhysicalMemory (Capacity)
                List<long> moduleCapacities = new List<long>();
                // Modules whose Capacity is missing, zero or unconvertible are left out, so
                // UsedSlots counts only modules that report a size.
                using (ManagementObjectSearcher searcherDevices = CreateWmiSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                {
                    using (ManagementObjectCollection collectionDevices = searcherDevices.Get())
                    {
                        foreach (ManagementObject obj in collectionDevices)
                        {
                            using (obj)
                            {
                                long cap = SafeGetLong(obj, "Capacity");
                                if (cap > 0) moduleCapacities.Add(cap);
                            }
                        }
                    }
                }

                // Depends on ScanOperatingSystem having already set TotalMemoryMB. If that value
                // is 0, both upgrade-hint branches in BuildRamSlotInfo are skipped and the
                // "normal" hint is used.
                info.RamSlots = BuildRamSlotInfo(totalSlots, moduleCapacities, info.TotalMemoryMB);
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取實體記憶體插槽資訊略過：" + ex.Message);
                info.RamSlots = new RamSlotInfo();
            }
        }

        private static void ScanBatteryHealth(HardwareInfo info, List<string> warnings)
        {
            try
            {
                // batteryCount counts every Win32_Battery row, even one without a charge reading.
                // chargeSum and chargeSamples take only readings from 0 to 100.
                int batteryCount = 0;
                int chargeSum = 0;
                int chargeSamples = 0;

                using (ManagementObjectSearcher searcher = CreateWmiSearcher("SELECT EstimatedChargeRemaining FROM Win32_Battery"))
                {
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        foreach (ManagementObject obj in collection)
                        {
                            using (obj)
                            {
                                batteryCount++;
                                // The raw null check is needed because SafeGetInt returns 0 both
                                // for a missing value and for a real 0 % charge. Only readings
                                // that are actually present enter the average.
                                var raw = SafeGetRaw(obj, "EstimatedChargeRemaining");
                                if (raw != null)
                                {
                                    int val = SafeGetInt(obj, "EstimatedChargeRemaining");
                                    if (val >= 0 && val <= 100)
                                    {
                                        chargeSum += val;
                                        chargeSamples++;
                                    }
                                }
                            }
                        }
                    }
                }

                // Zero battery rows marks a machine without a battery, and the capacity queries
                // are never attempted.
                if (batteryCount == 0)
                {
                    info.Battery = BuildBatteryHealthInfo(false, 0, 0, 0);
                    return;
                }

                // Averages the charge of all batteries. For example, 45 and 50 give 47.5, which
                // Math.Round's default to-even rounding turns into 48. With no valid samples the
                // average is 0.
                int avgPercent = chargeSamples > 0 ? (int)Math.Round(chargeSum / (double)chargeSamples) : 0;

                int totalDesign = 0;
                int totalFull = 0;

                // Both capacity totals come from root\WMI. If either query throws, both are reset
                // to 0, so BuildBatteryHealthInfo takes its charge-only branch instead of
                // comparing a design figure with a missing or partial full-charge figure.
                try
                {
                    ManagementScope wmiScope = new ManagementScope(@"\\.\root\WMI");
                    wmiScope.Options.Timeout = System.TimeSpan.FromSeconds(5);
                    // Connecting explicitly raises a missing namespace or a denied connection
                    // here, inside the inner try, so only the capacity part is lost.
                    wmiScope.Connect();

                    using (ManagementObjectSearcher searcherDesign = CreateWmiSearcher(wmiScope, "SELECT DesignedCapacity FROM BatteryStaticData"))
                    {
                        using (ManagementObjectCollection collectionDesign = searcherDesign.Get())
                        {
                            foreach (ManagementObject obj in collectionDesign)
                            {
                                using (obj)
                                {
                                    int dc = SafeGetInt(obj, "DesignedCapacity");
                                    // Capacities of all batteries are summed, so health is the
                                    // ratio of the combined totals. For example, designs 40000 +
                                    // 20000 and full charges 36000 + 14000 give 50000 / 60000 =
                                    // 83.3 %.
                                    if (dc > 0) totalDesign += dc;
                                }
                            }
                        }
                    }

                    using (ManagementObjectSearcher searcherFull = CreateWmiSearcher(wmiScope, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                    {
                        using (ManagementObjectCollection collectionFull = searcherFull.Get())
                        {
                            foreach (ManagementObject obj in collectionFull)
                            {
                                using (obj)
                                {
                                    int fc = SafeGetInt(obj, "FullChargedCapacity");
                                    if (fc > 0) totalFull += fc;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    totalDesign = 0;
                    totalFull = 0;
                }

                // hasBattery is true whenever a Win32_Battery row exists, even if both capacity
                // totals stayed 0.
                info.Battery = BuildBatteryHealthInfo(true, totalDesign, totalFull, avgPercent);
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取筆電電池資訊略過：" + ex.Message);
                // Any failure in the charge query replaces Battery with a freshly constructed
                // BatteryHealthInfo, so no half-filled object from this run is kept.
                info.Battery = new BatteryHealthInfo();
            }
        }

        /// <summary>
        /// 純資料與邏輯建構函式，專供單元測試與權限降級情境下的健康度理論推算。
        /// </summary>
        public static BatteryHealthInfo BuildBatteryHealthInfo(bool hasBattery, int designMwh, int fullChargedMwh, int chargePercent)
        {
            // Works only from its arguments, so a test can drive each label branch directly with
            // chosen numbers.
            BatteryHealthInfo b = new BatteryHealthInfo();
            if (!hasBattery)
            {
                b.HasBattery = false;
                return b;
            }

            // Clamps the charge into 0–100; -3 becomes 0 and 140 becomes 100. Capacities that are
            // not positive are stored as 0 instead of being kept negative.
            int sanitizedCharge = chargePercent < 0 ? 0 : (chargePercent > 100 ? 100 : chargePercent);
            b.HasBattery = true;
            b.DesignCapacityMwh = designMwh > 0 ? designMwh : 0;
            b.FullChargedCapacityMwh = fullChargedMwh > 0 ? fullChargedMwh : 0;
            b.ChargePercent = sanitizedCharge;

            // A ratio is computed only when both capacities are positive. Health is rounded to one
            // decimal and then capped at 100, so full 52000 against design 50000 gives 104.0,
            // which is reported as 100.0.
            if (designMwh > 0 && fullChargedMwh > 0)
            {
                double healthPercent = Math.Min(100.0, Math.Round(100.0 * fullChargedMwh / designMwh, 1));
                b.HealthPercent = healthPercent;

                // The thresholds are inclusive lower bounds. 41000/50000 = 82.0 gives the healthy
                // label, 35000/50000 = 70.0 gives the mild-aging label, and 25000/50000 = 50.0
                // gives the marked-aging label.
                if (healthPercent >= 80.0)
                {
                    b.StatusLabel = "健康良好";
                    b.AdviceText = "電池蓄電能力良好，維持正常充放電習慣即可。";
                }
                else if (healthPercent >= 60.0)
                {
                    b.StatusLabel = "輕度老化";
                    b.AdviceText = "電池已出現自然老化，外出續航時間會略為縮短，建議避免高溫或過度放電。";
                }
                else
                {
                    b.StatusLabel = "明顯老化（建議留意續航或更換電池）";
                    b.AdviceText = "電池蓄電能力已明顯下降，若常出現快速掉電或鼓脹現象，建議聯繫原廠或維修中心評估更換電池。";
                }

                // string.Format is called without a culture, so the N0 grouping separators follow
                // the current UI culture.
                b.SummaryText = string.Format("健康度 {0:F1}%（{1}）｜ 設計容量 {2:N0} mWh ／ 實測滿電 {3:N0} mWh ｜ 目前電量 {4}%",
                    healthPercent, b.StatusLabel, designMwh, fullChargedMwh, sanitizedCharge);
            }
            else
            {
                // A HealthPercent of 0 here means "not measurable", not a dead battery.
                // StatusLabel tells the two cases apart.
                b.HealthPercent = 0;
                b.StatusLabel = "僅顯示電量";
                b.SummaryText = string.Format("已偵測到筆電電池（目前電量 {0}%）；詳細電池老化容量需視主機板權限支援", sanitizedCharge);
                b.AdviceText = "部分筆電需以系統管理員身分執行或透過主機板韌體介面，方可讀取詳細設計容量。";
            }
            return b;
        }

        /// <summary>
        /// 根據實體插槽數量與安裝條狀容量，建構終端插槽報表與空插槽升級建議。
        /// </summary>
        public static RamSlotInfo BuildRamSlotInfo(int totalSlots, IList<long> moduleCapacitiesBytes, long totalSystemRamMB)
        {
            // Uses the larger of the reported slot count and the number of modules, so
            // inconsistent WMI data never produces a negative empty-slot count.
            RamSlotInfo r = new RamSlotInfo();
            List<string> moduleStrs = new List<string>();
            if (moduleCapacitiesBytes != null)
            {
                for (int i = 0; i < moduleCapacitiesBytes.Count; i++)
                {
                    long cap = moduleCapacitiesBytes[i];
                    // A null list is treated as empty, and non-positive entries are dropped before
                    // counting, so used equals the number of formatted modules.
                    if (cap > 0) moduleStrs.Add(FormatRamModuleCapacity(cap));
                }
            }

            int used = moduleStrs.Count;
            // For example, 4 reported slots with two 8 GiB modules gives used 2, total 4 and empty
            // 2. If the slot count is unknown (0), total equals used and empty is 0. If only 1
            // slot is reported but 2 modules exist, total becomes 2.
            int total = totalSlots > 0 ? Math.Max(totalSlots, used) : used;
            int empty = Math.Max(0, total - used);

            r.TotalSlots = total;
            r.UsedSlots = used;
            r.EmptySlots = empty;

            // With no slots and no modules, ModuleSummary and UpgradeHint keep whatever defaults
            // RamSlotInfo has.
            if (total > 0)
            {
                if (moduleStrs.Count > 0)
                {
                    r.ModuleSummary = string.Format("已安裝 {0} / {1} 條（{2}）", used, total, string.Join(" + ", moduleStrs.ToArray()));
                }
                else
                {
                    r.ModuleSummary = string.Format("偵測到 {0} 個記憶體插槽（未回報單條容量）", total);
                }

                // The first two branches cannot both apply, because one needs free slots and the
                // other needs none. 8192 MB with 1 of 2 slots filled gets the add-a-module hint,
                // 4096 MB with 2 of 2 filled gets the replace hint, and 16384 MB gets the normal
                // text.
                if (totalSystemRamMB > 0 && totalSystemRamMB <= 8448 && empty > 0)
                {
                    r.UpgradeHint = "尚有空插槽，若常感記憶體吃緊，加裝同規格記憶體可顯著提升多工流暢度。";
                }
                else if (totalSystemRamMB > 0 && totalSystemRamMB <= 4200 && empty == 0)
                {
                    // Math.Max(1, …) keeps the displayed size at least 1 GB. 4096 MB rounds to 4,
                    // but 400 MB would round to 0 and is shown as 1.
                    r.UpgradeHint = string.Format("插槽已滿且總容量偏低（約 {0:F0} GB），建議評估更換單條較大容量記憶體。", Math.Max(1, Math.Round(totalSystemRamMB / 1024.0)));
                }
                else
                {
                    r.UpgradeHint = "記憶體插槽配置正常。";
                }
            }
            return r;
        }

        /// <summary>
        /// Formats a module size in binary units. 8589934592 bytes is exactly 8.0 GiB and prints "8
        /// GB", 1.5 GiB prints "1.5 GB", and 512 MiB prints "512 MB". The invariant culture keeps
        /// the decimal point fixed.
        /// </summary>
        private static string FormatRamModuleCapacity(long bytes)
        {
            const double gb = 1024.0 * 1024 * 1024;
            const double mb = 1024.0 * 1024;
            if (bytes >= gb)
            {
                double g = bytes / gb;
                double rounded = Math.Round(g);
                // Within 0.05 GiB of a whole number the size is printed as an integer. So 7.98 GiB
                // shows "8 GB", while 7.9 GiB keeps its decimal as "7.9 GB".
                if (Math.Abs(g - rounded) < 0.05)
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} GB", (long)rounded);
                }
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1} GB", g);
            }
            long mbValue = (long)Math.Round(bytes / mb);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} MB", mbValue);
        }

        /// <summary>
        /// 輕量採集當前佔用最多記憶體的行程（純唯讀 Process API 快照）。
        /// 同名程式會聚合工作集（Working Set）總和後再依容量遞減排序。
        /// </summary>
        public static List<ProcessMemoryItem> ScanTopMemoryProcesses(int topCount)
        {
            // Takes one full diagnostic snapshot and discards the CPU and dwm parts.
            return ScanProcessDiagnostics(topCount).TopMemoryProcesses;
        }

        /// <summary>
        /// 安全掃描背景行程：高耗記憶體行程、累計 CPU 耗時最高行程與視窗管理員之記憶體/CPU狀態（純唯讀，無需管理員權限）。
        /// 同一次 Process.GetProcesses 快照中同時擷取 CPU 累計時間、聚合記憶體，並保留 dwm.exe 自身 CPU
        /// 資料，供醫生報告比對「記憶體耗用高 vs. 實際 CPU 計算壓力」的語意差異。
        /// </summary>
        public static ProcessSnapshotScanResult ScanProcessDiagnostics(int topCount)
        {
            // A count of zero or less falls back to 5. RankAndClassifyCpuBurners applies the same
            // rule.
            if (topCount <= 0) topCount = 5;
            ProcessSnapshotScanResult result = new ProcessSnapshotScanResult();

            List<CpuBurnerProcessItem> cpuCandidates = new List<CpuBurnerProcessItem>();

            bool dwmDetected = false;
            long dwmWorkingSet = 0L;
            // -1 means no CPU time was read. dwmCpuAccessLimited records whether that was because
            // reading failed.
            double dwmApproxCpuMinutes = -1.0;
            bool dwmCpuAccessLimited = false;

            try
            {
                // One GetProcesses call supplies memory, CPU time and dwm data, so all three
                // describe the same process list. Every Process in the array is disposed in the
                // finally block below.
                Process[] procs = Process.GetProcesses();
                // Case-insensitive keys merge names that differ only in letter case into one
                // total.
                Dictionary<string, ProcessMemoryAggregate> aggregation = new Dictionary<string, ProcessMemoryAggregate>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    for (int i = 0; i < procs.Length; i++)
                    {
                        Process p = procs[i];
                        if (p == null) continue;
                        try
                        {
                            // Reading the name, id or working set of a process that has exited or
                            // is denied throws. The catch at the end of this iteration then skips
                            // that process entirely.
                            string name = p.ProcessName;
                            int pid = p.Id;
                            long ws = p.WorkingSet64;

                            // The dwm check comes before the system-name filter. When several
                            // instances are seen, the one with the largest working set is kept,
                            // together with its own CPU time. dwm is not filtered out, so it also
                            // counts toward the memory and CPU rankings.
                            if (string.Equals(name, "dwm", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "dwm.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                // !dwmDetected makes sure the first instance is recorded even when
                                // its working set reads as 0.
                                if (!dwmDetected || ws > dwmWorkingSet)
                                {
                                    dwmDetected = true;
                                    dwmWorkingSet = ws > 0 ? ws : 0L;
                                    try
                                    {
                                        double procCpuMinutes = p.TotalProcessorTime.TotalMinutes;
                                        // Only finite, non-negative CPU minutes count as a real
                                        // reading. Anything else is stored as -1 with the
                                        // access-limited flag set, and ClassifyDwmHealth turns
                                        // that into the restricted-permission text.
                                        if (!double.IsNaN(procCpuMinutes) && !double.IsInfinity(procCpuMinutes) && procCpuMinutes >= 0.0)
                                        {
                                            dwmApproxCpuMinutes = Math.Round(procCpuMinutes, 1);
                                            dwmCpuAccessLimited = false;
                                        }
                                        else
                                        {
                                            dwmApproxCpuMinutes = -1.0;
                                            dwmCpuAccessLimited = true;
                                        }
                                    }
                                    catch
                                    {
                                        // 權限不足時 TotalProcessorTime 可能無法讀取，降級為「受標準權限限制」安全狀態。
                                        dwmApproxCpuMinutes = -1.0;
                                        dwmCpuAccessLimited = true;
                                    }
                                }
                            }

                            // These names are excluded from both the memory aggregation and the
                            // CPU candidates, because the continue skips everything below.
                            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "Idle", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(name, "System", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "System Idle Process", StringComparison.OrdinalIgnoreCase)) continue;

                            // A process with a working set of 0 stays out of the memory ranking
                            // but can still become a CPU candidate.
                            if (ws > 0)
                            {
                                ProcessMemoryAggregate agg;
                                // For example, three processes with the same name using 200, 150
                                // and 50 MB become one entry with Count 3 and 400 MB in total.
                                if (!aggregation.TryGetValue(name, out agg))
                                {
                                    agg = new ProcessMemoryAggregate();
                                    agg.Name = name;
                                    agg.Count = 1;
                                    agg.TotalBytes = ws;
                                    aggregation[name] = agg;
                                }
                                else
                                {
                                    agg.Count += 1;
                                    agg.TotalBytes += ws;
                                }
                            }

                            // PIDs 0 and 4 never become CPU candidates. RankAndClassifyCpuBurners
                            // filters them again, because it also accepts lists built by callers.
                            if (pid != 0 && pid != 4)
                            {
                                try
                                {
                                    // Raw, unrounded minutes are stored. Rounding to one decimal
                                    // happens in RankAndClassifyCpuBurners, before sorting.
                                    double totalCpuMinutes = p.TotalProcessorTime.TotalMinutes;
                                    if (!double.IsNaN(totalCpuMinutes) && !double.IsInfinity(totalCpuMinutes) && totalCpuMinutes >= 0.0)
                                    {
                                        CpuBurnerProcessItem burner = new CpuBurnerProcessItem();
                                        burner.ProcessName = name;
                                        burner.Pid = pid;
                                        burner.TotalCpuMinutes = totalCpuMinutes;
                                        // Working set is converted to MiB with one decimal;
                                        // 157286400 bytes gives 150.0.
                                        burner.WorkingSetMB = ws > 0 ? Math.Round(ws / (1024.0 * 1024.0), 1) : 0.0;
                                        cpuCandidates.Add(burner);
                                    }
                                }
                                catch
                                {
                                    // 權限不足或行程瞬間結束無法讀取 TotalProcessorTime，靜默跳過此行程。
                                }
                            }
                        }
                        catch
                        {
                            // 忽略權限不足或行程瞬間結束的例外，保持安全降級
                        }
                    }
                }
                finally
                {
                    // Every Process returned by GetProcesses is disposed, including ones skipped
                    // above. A failure while disposing one does not stop the rest.
                    for (int d = 0; d < procs.Length; d++)
                    {
                        if (procs[d] != null)
                        {
                            try { procs[d].Dispose(); } catch { }
                        }
                    }
                }

                List<ProcessMemoryAggregate> list = new List<ProcessMemoryAggregate>(aggregation.Values);
                // Sorted by total bytes, largest first. Equal totals fall back to case-insensitive
                // name order, so the top list is the same between runs.
                list.Sort(delegate(ProcessMemoryAggregate a, ProcessMemoryAggregate b)
                {
                    int cmp = b.TotalBytes.CompareTo(a.TotalBytes);
                    if (cmp != 0) return cmp;
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });

                // When fewer distinct names exist than topCount, all of them are returned.
                int takeCount = Math.Min(topCount, list.Count);
                for (int i = 0; i < takeCount; i++)
                {
                    ProcessMemoryAggregate agg = list[i];
                    ProcessMemoryItem item = new ProcessMemoryItem();
                    item.ProcessName = agg.Name;
                    item.InstanceCount = agg.Count;
                    item.WorkingSetMB = Math.Round(agg.TotalBytes / (1024.0 * 1024.0), 1);
                    result.TopMemoryProcesses.Add(item);
                }
            }
            catch
            {
                // 忽略 GetProcesses API 的極端受限狀況（如權限隔離），回退為空清單。
            }

            // Ranking runs outside the try. If GetProcesses itself failed, it receives an empty
            // candidate list and returns an empty list, and the dwm diagnosis falls into its
            // not-detected branch.
            result.TopCpuBurners = RankAndClassifyCpuBurners(cpuCandidates, topCount);

            // Bytes become MiB with one decimal. When no dwm was seen, 0 is passed and the
            // detected flag decides the outcome.
            double dwmWorkingSetMb = dwmDetected ? Math.Round(dwmWorkingSet / (1024.0 * 1024.0), 1) : 0.0;
            result.DwmHealth = ClassifyDwmHealth(dwmDetected, dwmWorkingSetMb, dwmApproxCpuMinutes, dwmCpuAccessLimited);
            return result;
        }

        /// <summary>
        /// 依累計 CPU 耗時由高至低遞減排序，濾除系統保留行程與無效數值，並附上自然語言類別提示。
        /// 決定性排序：相等時依工作集、行程名稱(不分大小寫)與 PID 回退比較，保證結果穩定可重現。
        /// </summary>
        public static List<CpuBurnerProcessItem> RankAndClassifyCpuBurners(IList<CpuBurnerProcessItem> candidates, int topCount)
        {
            // Non-positive counts become 5, and a null or empty input returns a new empty list
            // rather than null.
            if (topCount <= 0) topCount = 5;
            List<CpuBurnerProcessItem> result = new List<CpuBurnerProcessItem>();
            if (candidates == null || candidates.Count == 0) return result;

            for (int i = 0; i < candidates.Count; i++)
            {
                CpuBurnerProcessItem c = candidates[i];
                if (c == null) continue;
                // The trimmed name is used both for filtering and in the output, so surrounding
                // spaces neither bypass the filter nor reach the report.
                string name = (c.ProcessName ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name)) continue;
                if (c.Pid == 0 || c.Pid == 4) continue;
                if (string.Equals(name, "Idle", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "System", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "System Idle Process", StringComparison.OrdinalIgnoreCase)) continue;
                // Entries with NaN, infinite or negative minutes are dropped instead of being
                // shown as zero.
                if (double.IsNaN(c.TotalCpuMinutes) || double.IsInfinity(c.TotalCpuMinutes) || c.TotalCpuMinutes < 0.0) continue;

                // Minutes are rounded before sorting. So 12.34 and 12.31 both become 12.3 and tie,
                // and working set decides their order.
                double minutes = Math.Round(c.TotalCpuMinutes, 1);
                // An invalid or non-positive working set becomes 0.0, which sorts last among ties.
                double wsMb = (!double.IsNaN(c.WorkingSetMB) && !double.IsInfinity(c.WorkingSetMB) && c.WorkingSetMB > 0.0) ? Math.Round(c.WorkingSetMB, 1) : 0.0;

                // New items are built so the caller's candidate objects are never changed.
                CpuBurnerProcessItem item = new CpuBurnerProcessItem();
                item.ProcessName = name;
                item.Pid = c.Pid;
                item.TotalCpuMinutes = minutes;
                item.FormattedCpuTime = FormatCpuDuration(minutes);
                item.WorkingSetMB = wsMb;
                // A process counts as notable at 60 minutes of CPU time or more; 75.5 is notable
                // and 59.9 is not.
                item.IsNotableBurner = minutes >= 60.0;
                item.CategoryHint = ClassifyCpuBurnerHint(name);

                result.Add(item);
            }

            // Ordering is minutes descending, then working set descending, then name ascending
            // ignoring case, then PID ascending. PIDs differ, so no two entries compare equal and
            // the result is deterministic.
            result.Sort(delegate(CpuBurnerProcessItem a, CpuBurnerProcessItem b)
            {
                int cmp;
                cmp = b.TotalCpuMinutes.CompareTo(a.TotalCpuMinutes);
                if (cmp != 0) return cmp;
                cmp = b.WorkingSetMB.CompareTo(a.WorkingSetMB);
                if (cmp != 0) return cmp;
                cmp = string.Compare(a.ProcessName, b.ProcessName, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
                return a.Pid.CompareTo(b.Pid);
            });

            // GetRange copies the first topCount items into a new list.
            if (result.Count > topCount)
            {
                return result.GetRange(0, topCount);
            }
            return result;
        }

        /// <summary>
        /// 將累計 CPU 分鐘數轉換為友善的自然語言時間字串（例如 "4 小時 12 分鐘" 或 "45.2 分鐘"）。
        /// </summary>
        public static string FormatCpuDuration(double totalMinutes)
        {
            // Negative, NaN and infinite inputs all produce the restricted-permission text.
            // ClassifyDwmHealth passes -1 to mean "not read", but it checks for that before
            // calling here.
            if (double.IsNaN(totalMinutes) || double.IsInfinity(totalMinutes) || totalMinutes < 0.0)
            {
                return "受權限限制";
            }

            // Under one minute the value is shown in whole seconds; 0.5 minutes gives "30 秒".
            if (totalMinutes < 1.0)
            {
                int seconds = (int)Math.Round(totalMinutes * 60.0);
                if (seconds < 0) seconds = 0;
                // Rounding can push just under a minute up to 60 seconds. 0.995 minutes is 59.7 s,
                // which rounds to 60 and is shown as "1.0 分鐘" instead of "60 秒".
                if (seconds >= 60)
                {
                    return "1.0 分鐘";
                }
                return string.Format(CultureInfo.InvariantCulture, "{0} 秒", seconds);
            }
            
            // From 1 to under 60 minutes one decimal is shown; 45.23 gives "45.2 分鐘". 59.97 rounds
            // to 60.0, so it is shown as "1 小時 0 分鐘".
            if (totalMinutes < 60.0)
            {
                double rounded = Math.Round(totalMinutes, 1);
                if (rounded >= 60.0)
                {
                    return "1 小時 0 分鐘";
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:F1} 分鐘", rounded);
            }

            // Hours are truncated and the remaining minutes are rounded. 252.2 minutes gives 4
            // hours and round(12.2) = 12, so "4 小時 12 分鐘". 119.6 gives 1 hour and round(59.6) =
            // 60, which carries over to "2 小時 0 分鐘".
            int hours = (int)(totalMinutes / 60.0);
            int minutes = (int)Math.Round(totalMinutes - (hours * 60.0));
            if (minutes >= 60)
            {
                hours += 1;
                minutes = 0;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} 小時 {1} 分鐘", hours, minutes);
        }

        /// <summary>
        /// 根據行程名稱進行安全類別歸類，輔助判讀應用程式是否屬正常背景佔用。
        /// </summary>
        public static string ClassifyCpuBurnerHint(string processName)
        {
            // A null or blank name gets the generic running-program hint.
            if (string.IsNullOrWhiteSpace(processName)) return "背景執行中程式";

            string name = processName.Trim();
            // A trailing ".exe" is removed, so "name.exe" and "name" classify the same. Matching
            // is exact on the lower-cased name, not a substring test.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            string lower = name.ToLowerInvariant();

            // The name lists are checked in order and the first match wins. A name in none of them
            // gets the general read-only text at the end.
            if (lower == "chrome" || lower == "msedge" || lower == "firefox" || lower == "brave" || lower == "opera" || lower == "vivaldi" || lower == "msedgewebview2")
                return "瀏覽器或網頁渲染引擎（常見於長時間開啟大量分頁或影片）";

            if (lower == "line" || lower == "discord" || lower == "teams" || lower == "ms-teams" || lower == "slack" || lower == "spotify" || lower == "code" || lower == "zoom")
                return "通訊、影音或 Electron 桌面應用程式";

            if (lower == "msmpeng" || lower == "avp" || lower == "avpui" || lower == "egui" || lower == "ekrn" || lower == "avastui" || lower == "avgui" || lower == "nissrv" || lower == "securityhealthservice")
                return "防毒或系統安全即時防護元件（受保護）";

            if (lower == "dwm" || lower == "explorer" || lower == "searchindexer" || lower == "svchost" || lower == "audiodg" || lower == "wmiprvse" || lower == "tiworker" || lower == "trustedinstaller")
                return "Windows 系統核心或背景服務元件";

            if (lower == "steam" || lower == "steamwebhelper" || lower == "epicgameslauncher" || lower == "obs64" || lower == "nvcontainer" || lower == "radeonsoftware")
                return "遊戲平台、錄影串流或顯示卡輔助程式";

            return "一般背景執行中應用程式（純唯讀監測，不主動關閉）";
        }

        /// <summary>
        /// 純函式：依工作集大小與資料可用性，建構 dwm.exe（Desktop Window Manager）健康度診斷報告。
        /// dwm.exe 負責繪製與管理所有應用程式視窗；當其工作集（Working Set）達 600 MB 以上時判定為警告，
        /// 通常表示顯示驅動記憶體管理失效，或作業系統視窗特效發生記憶體洩漏 (Memory Leak)。
        /// </summary>
        public static DwmHealthDiagnosis ClassifyDwmHealth(bool detected, double workingSetMb, double totalCpuMinutes, bool accessLimited)
        {
            // Works only from its arguments, so callers and tests can build a diagnosis without a
            // process snapshot.
            DwmHealthDiagnosis d = new DwmHealthDiagnosis();
            d.Detected = detected;
            d.AccessLimited = accessLimited;

            // Working set is sanitised: NaN, infinite or non-positive values become 0.0, and
            // others are rounded to one decimal.
            double wsMb = (!double.IsNaN(workingSetMb) && !double.IsInfinity(workingSetMb) && workingSetMb > 0.0) ? Math.Round(workingSetMb, 1) : 0.0;
            d.WorkingSetMB = wsMb;

            // When accessLimited is set, minutes are -1 even if a valid number was passed, so the
            // flag always wins over the value.
            double cpuMinutes = (!accessLimited && !double.IsNaN(totalCpuMinutes) && !double.IsInfinity(totalCpuMinutes) && totalCpuMinutes >= 0.0) ? Math.Round(totalCpuMinutes, 1) : -1.0;
            d.TotalCpuMinutes = cpuMinutes;
            // There are three possible texts: a formatted duration, the restricted-permission
            // text, or "未取得" when CPU time is simply missing without an access problem.
            d.FormattedCpuTime = cpuMinutes >= 0.0 ? FormatCpuDuration(cpuMinutes) : (accessLimited ? "受標準權限限制（未讀取）" : "未取得");

            // If dwm was not detected the result is never a warning, whatever working set was
            // passed.
            if (!detected)
            {
                d.IsWarning = false;
                d.StatusLabel = "未偵測到 dwm.exe";
                d.PlainExplanation = "目前工作階段未偵測到 Windows 桌面視窗管理員（dwm.exe），可能處於無桌面工作階段或權限隔離環境。";
                d.AdviceText = "若日常畫面顯示正常，無需特別處理。";
                return d;
            }

            // cpuExplain is placed straight after the MB figure in both explanations. It is empty
            // when CPU time is missing but not restricted.
            string cpuExplain = cpuMinutes >= 0.0
                ? string.Format("，累計 CPU 耗時 {0}", d.FormattedCpuTime)
                : (accessLimited ? "（標準使用者權限下略過累計 CPU 讀取，但不影響記憶體洩漏判讀）" : string.Empty);

            // The 600 MB threshold is inclusive: 600.0 warns and 599.9 does not. For example,
            // 812.4 MB is a warning.
            if (wsMb >= 600.0)
            {
                d.IsWarning = true;
                d.StatusLabel = "記憶體偏高警告（疑為顯卡驅動或視窗特效洩漏）";
                d.PlainExplanation = string.Format("Windows 桌面視窗管理員（dwm.exe）目前佔用 {0:F1} MB 記憶體{1}，已達 600 MB 警戒門檻。常見原因為長時間未重新開機、Intel／AMD／NVIDIA 顯示卡驅動舊版記憶體洩漏，或外接多螢幕切換殘留。", wsMb, cpuExplain);
                d.AdviceText = "建議儲存工作後重新開機，或按 Win+Ctrl+Shift+B 安全重設顯示卡驅動，並更新至原廠最新版顯卡驅動（純唯讀提醒，本軟體絕不結束 dwm.exe）。";
            }
            else
            {
                d.IsWarning = false;
                d.StatusLabel = "健康正常（桌面合成無記憶體洩漏）";
                d.PlainExplanation = string.Format("Windows 桌面視窗管理員（dwm.exe）目前佔用 {0:F1} MB 記憶體{1}，低於 600 MB 警戒線，桌面視窗合成運作健康流暢。", wsMb, cpuExplain);
                d.AdviceText = "桌面視窗合成記憶體使用健康，無需特別處理。";
            }
            return d;
        }

        /// <summary>
        /// WMI first, then native and registry fallbacks, each filling only the fields still empty.
        /// </summary>
        private static void ScanOperatingSystem(HardwareInfo info, List<string> warnings)
        {
            try
            {
                using (ManagementObjectSearcher searcher = CreateWmiSearcher(
                    "SELECT Caption, Version, OSArchitecture, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                // Only the first Win32_OperatingSystem row is used; the break
                                // below stops after it.
                                info.OsCaption = SafeGetString(obj, "Caption");
                                info.OsVersion = SafeGetString(obj, "Version");
                                info.OsArchitecture = SafeGetString(obj, "OSArchitecture");

                                long totalKb = SafeGetLong(obj, "TotalVisibleMemorySize");
                                long freeKb = SafeGetLong(obj, "FreePhysicalMemory");

                                // Kilobytes become megabytes by integer division, which truncates:
                                // 16686524 KB gives 16295 MB.
                                info.TotalMemoryMB = totalKb / 1024;
                                info.AvailableMemoryMB = freeKb / 1024;

                                if (info.TotalMemoryMB > 0)
                                {
                                    long used = info.TotalMemoryMB - info.AvailableMemoryMB;
                                    if (used < 0) used = 0;
                                    // Usage is used MB divided by total MB. 16295 total with 4000
                                    // available gives 12295 used, which is 75.5 %. A negative used
                                    // value becomes 0.
                                    info.MemoryUsagePercent = Math.Round((used * 100.0) / info.TotalMemoryMB, 1);
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null)
                    warnings.Add("讀取作業系統資訊略過（改用本機 API 回補）：" + ex.Message);
            }

            // 若 WMI 查詢失敗，改用 Win32 GlobalMemoryStatusEx() 回補記憶體資訊
            if (info.TotalMemoryMB <= 0)
            {
                ulong totalPhys, availPhys;
                uint memLoad;
                if (SystemUtil.NativeMethods.TryGetMemoryStatus(out totalPhys, out availPhys, out memLoad))
                {
                    if (totalPhys > 0)
                    {
                        // This native path runs only when WMI left TotalMemoryMB at 0 or below.
                        // The memory-load figure is used for the percentage only if the byte total
                        // converts to 0 MB.
                        info.TotalMemoryMB = (long)(totalPhys / (1024 * 1024));
                        info.AvailableMemoryMB = (long)(availPhys / (1024 * 1024));
                        long usedMb = Math.Max(0, info.TotalMemoryMB - info.AvailableMemoryMB);
                        info.MemoryUsagePercent = info.TotalMemoryMB > 0 ? Math.Round((usedMb * 100.0) / info.TotalMemoryMB, 1) : (double)memLoad;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(info.OsCaption))
            {
                // WMI 來源失敗時改讀登錄檔補齊產品名稱，並校正 Windows 11 僅內部版本號 10.x 的誤報。
                // ProductName 登錄值在 Windows 11 上常年仍回傳 "Windows 10 Pro"（微軟相容性設計），
                // 但確切比對 BuildNumber >= 22000 可確定 Windows 11（微軟官方產品門檻），統一改為「Windows 11」。
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                    {
                        if (key != null)
                        {
                            string productName = key.GetValue("ProductName") as string;
                            // DisplayVersion is preferred, and ReleaseId is read only when
                            // DisplayVersion is missing or not a string.
                            string displayVersion = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
                            string currentBuild = key.GetValue("CurrentBuild") as string;

                            if (!string.IsNullOrWhiteSpace(productName))
                            {
                                // The registry product name goes through NormalizeOsProductName,
                                // so a build of 22000 or higher that still carries the Windows 10
                                // prefix is relabelled.
                                info.OsCaption = NormalizeOsProductName(productName, currentBuild);
                            }
                            if (string.IsNullOrWhiteSpace(info.OsVersion) && !string.IsNullOrWhiteSpace(currentBuild))
                            {
                                // OsVersion is filled here only if WMI left it empty and
                                // CurrentBuild exists. The result is either the bare build or
                                // "<DisplayVersion> (Build <CurrentBuild>)".
                                info.OsVersion = string.IsNullOrWhiteSpace(displayVersion) ? currentBuild.Trim() : displayVersion.Trim() + " (Build " + currentBuild.Trim() + ")";
                            }
                        }
                    }
                }
                catch { }

                if (string.IsNullOrWhiteSpace(info.OsCaption))
                {
                    // Last resort when both WMI and the registry gave no caption: the runtime's OS
                    // version string.
                    info.OsCaption = System.Environment.OSVersion.ToString();
                }
            }

            if (string.IsNullOrWhiteSpace(info.OsArchitecture))
            {
                // Is64BitOperatingSystem describes the OS, not this process, so a 32-bit process
                // on a 64-bit OS still reports "64-bit".
                if (System.Environment.Is64BitOperatingSystem)
                    info.OsArchitecture = "64-bit";
                else
                    info.OsArchitecture = "32-bit";
            }
        }

        private static void ScanCpu(HardwareInfo info, List<string> warnings)
        {
            try
            {
                // Every processor row is read. Cores and logical processors are summed across
                // sockets, while CpuName keeps the name from the last row.
                using (ManagementObjectSearcher searcher = CreateWmiSearcher(
                    "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                string nameRaw = SafeGetString(obj, "Name");
                                // 使用 MultiSpaceRegex (\s+) 合併多個連續空白字元為單一空格
                                info.CpuName = MultiSpaceRegex.Replace(nameRaw, " ").Trim();
                                info.CpuCores += SafeGetInt(obj, "NumberOfCores");
                                info.CpuLogicalProcessors += SafeGetInt(obj, "NumberOfLogicalProcessors");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null)
                    warnings.Add("讀取處理器資訊略過（改用登錄機碼回補）：" + ex.Message);
            }

            // WMI 處理器名稱空白時改用登錄機碼，邏輯處理器數為 0 時改用 Environment.ProcessorCount
            if (string.IsNullOrWhiteSpace(info.CpuName))
            {
                // The registry fallback reads only processor 0's name, and only when WMI gave
                // none.
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false))
                    {
                        if (key != null)
                        {
                            string nameReg = key.GetValue("ProcessorNameString") as string;
                            if (!string.IsNullOrWhiteSpace(nameReg))
                            {
                                info.CpuName = MultiSpaceRegex.Replace(nameReg, " ").Trim();
                            }
                        }
                    }
                }
                catch { }
            }
            // Environment.ProcessorCount fills logical processors when WMI failed or reported 0.
            // CpuCores has no fallback and can stay 0.
            if (info.CpuLogicalProcessors <= 0)
            {
                info.CpuLogicalProcessors = Environment.ProcessorCount;
            }
        }

        private static void ScanGpu(HardwareInfo info, List<string> warnings)
        {
            try
            {
                using (ManagementObjectSearcher searcher = CreateWmiSearcher(
                    "SELECT Name FROM Win32_VideoController"))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                // SafeGetString returns empty rather than null, so Trim cannot
                                // throw here, and empty names are skipped.
                                string name = SafeGetString(obj, "Name").Trim();
                                if (!string.IsNullOrEmpty(name))
                                {
                                    info.GpuNames.Add(name);
                                    // HasAmdGpu is only ever set to true, so one matching adapter
                                    // is enough. It is the gate for the class-key search in
                                    // ScanSystemConfigRegistry.
                                    if (IsAmdName(name)) info.HasAmdGpu = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取顯示卡資訊失敗：" + ex.Message);
            }
        }

        private static void ScanDrives(HardwareInfo info, List<string> warnings)
        {
            // For example, a system directory of C:\Windows\System32 gives "C:\". The raw root is
            // kept for comparison with DriveInfo.Name, and the normalised "C:" form is used as the
            // dictionary key.
            string systemDriveLetter = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(systemDriveLetter))
                systemDriveLetter = "C:\\";
            string systemDriveKey = NormalizeDriveKey(systemDriveLetter);

            // Two maps are joined later: disk number to physical metadata, and drive key such as
            // "C:" to disk number. Both are filled first by the Storage namespace and then by
            // fallbacks.
            Dictionary<int, PhysicalDiskMeta> physicalDisksByNumber = new Dictionary<int, PhysicalDiskMeta>();
            Dictionary<string, int> driveLetterToDiskNumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                ManagementScope storageScope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                storageScope.Options.Timeout = System.TimeSpan.FromSeconds(5);
                // If Connect or the physical-disk query throws, control jumps to the outer catch,
                // and both the partition map and the reliability counters are skipped as well.
                storageScope.Connect();

                using (ManagementObjectSearcher physSearcher = CreateWmiSearcher(storageScope,
                    "SELECT FriendlyName, MediaType, HealthStatus, DeviceId FROM MSFT_PhysicalDisk"))
                {
                    using (ManagementObjectCollection col = physSearcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                string devIdStr = SafeGetString(obj, "DeviceId").Trim();
                                int diskNumber;
                                // DeviceId is expected to be the numeric disk number. Rows whose
                                // id is not an integer are ignored, because nothing could link
                                // them to partitions.
                                if (!int.TryParse(devIdStr, System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out diskNumber))
                                    continue;

                                int mediaType = SafeGetInt(obj, "MediaType");
                                int healthStatus = SafeGetInt(obj, "HealthStatus");
                                string friendly = SafeGetString(obj, "FriendlyName");

                                PhysicalDiskMeta meta = new PhysicalDiskMeta();
                                // Media codes 4 and 5 are treated as SSD and 3 as HDD. Any other
                                // code falls back to searching the friendly name for SSD hints;
                                // without a hint the disk stays Unknown.
                                if (mediaType == 4 || mediaType == 5)
                                {
                                    meta.MediaType = "SSD";
                                    meta.IsSsd = true;
                                }
                                else if (mediaType == 3)
                                {
                                    meta.MediaType = "HDD";
                                    meta.IsSsd = false;
                                }
                                else if (ContainsSsdHint(friendly))
                                {
                                    meta.MediaType = "SSD";
                                    meta.IsSsd = true;
                                }
                                else
                                {
                                    meta.MediaType = "Unknown";
                                    meta.IsSsd = false;
                                }

                                // Health codes 2, 1 and 5 map to Unhealthy, Warning and Unknown.
                                // Every other value, including 0 and a missing value that reads as
                                // 0, counts as Healthy.
                                if (healthStatus == 2)
                                    meta.HealthStatus = "Unhealthy";
                                else if (healthStatus == 1)
                                    meta.HealthStatus = "Warning";
                                else if (healthStatus == 5)
                                    meta.HealthStatus = "Unknown";
                                else
                                    meta.HealthStatus = "Healthy";

                                // If the same disk number appears twice, the later row replaces
                                // the earlier one.
                                physicalDisksByNumber[diskNumber] = meta;
                            }
                        }
                    }
                }

                // 槽位對應 (MSFT_Partition)：填入 driveLetterToDiskNumber
                using (ManagementObjectSearcher partSearcher = CreateWmiSearcher(storageScope,
                    "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
                {
                    using (ManagementObjectCollection col = partSearcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                // Partitions without a drive letter return an empty key and are
                                // skipped. One disk can map from several letters.
                                string driveKey = ExtractMsftPartitionDriveKey(obj);
                                if (string.IsNullOrEmpty(driveKey))
                                    continue;

                                object diskNumObj = SafeGetRaw(obj, "DiskNumber");
                                if (diskNumObj == null)
                                    continue;

                                int diskNumber;
                                try
                                {
                                    diskNumber = Convert.ToInt32(diskNumObj, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch
                                {
                                    continue;
                                }

                                // Each letter points to one disk number; if a letter repeats, the
                                // later row wins.
                                driveLetterToDiskNumber[driveKey] = diskNumber;
                            }
                        }
                    }
                }

                // 可靠性計數器 (MSFT_StorageReliabilityCounter)：溫度、磨損、通電時間與未修正讀取錯誤
                try
                {
                    // The reliability counters have their own try, so a failure here loses only
                    // temperature, wear, hours and error counts, not the disk and partition data
                    // already collected.
                    using (ManagementObjectSearcher reliabSearcher = CreateWmiSearcher(storageScope,
                        "SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsUncorrected FROM MSFT_StorageReliabilityCounter"))
                    {
                        using (ManagementObjectCollection col = reliabSearcher.Get())
                        {
                            foreach (ManagementObject obj in col)
                            {
                                using (obj)
                                {
                                    string devIdStr = SafeGetString(obj, "DeviceId").Trim();
                                    int diskNumber;
                                    if (!int.TryParse(devIdStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out diskNumber))
                                        continue;

                                    PhysicalDiskMeta meta;
                                    // Counters for disk numbers missing from the physical-disk map
                                    // are ignored.
                                    if (!physicalDisksByNumber.TryGetValue(diskNumber, out meta))
                                        continue;

                                    // Values outside the accepted ranges are treated as
                                    // unreported. A temperature of 130 becomes -1, and the field
                                    // keeps its -1 default.
                                    int temp = SafeGetIntRange(obj, "Temperature", 0, 120, -1);
                                    int wear = SafeGetIntRange(obj, "Wear", 0, 100, -1);
                                    int poh = SafeGetIntRange(obj, "PowerOnHours", 0, int.MaxValue, -1);
                                    long rec = SafeGetNonNegativeLong(obj, "ReadErrorsUncorrected", -1L);

                                    // Only valid readings overwrite the defaults. A counter row
                                    // with no usable values leaves the disk's -1 fields unchanged.
                                    if (temp >= 0) meta.TemperatureC = temp;
                                    if (wear >= 0) meta.WearPercent = wear;
                                    if (poh >= 0) meta.PowerOnHours = poh;
                                    if (rec >= 0) meta.ReadErrorsUncorrected = rec;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            catch
            {
                // 儲存管理 WMI (root\\Microsoft\\Windows\\Storage) 不受支援時（如缺少儲存模組或非系統管理員行程），
                // 靜默跳過，後續流程將啟動經典 Win32_DiskDrive 相容回退機制。
            }

            // 第二層回退：若 MSFT_PhysicalDisk 呈現空集合，改以 Win32_DiskDrive 補齊
            if (physicalDisksByNumber.Count == 0)
            {
                // The Win32_DiskDrive fallback runs only when the Storage path produced no disks,
                // whether it threw or returned nothing. Its Index property serves as the disk
                // number.
                try
                {
                    using (ManagementObjectSearcher diskSearcher = CreateWmiSearcher(
                        "SELECT Index, Model, Status FROM Win32_DiskDrive"))
                    {
                        using (ManagementObjectCollection col = diskSearcher.Get())
                        {
                            foreach (ManagementObject obj in col)
                            {
                                using (obj)
                                {
                                    object indexObj = SafeGetRaw(obj, "Index");
                                    if (indexObj == null) continue;
                                    int diskNumber;
                                    try
                                    {
                                        diskNumber = Convert.ToInt32(indexObj, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        continue;
                                    }

                                    string model = SafeGetString(obj, "Model");
                                    string status = SafeGetString(obj, "Status").Trim();

                                    // Here media type is SSD only if the model name has a hint.
                                    // Otherwise it stays Unknown, because this path never
                                    // classifies a disk as HDD, and its reliability fields stay
                                    // -1.
                                    PhysicalDiskMeta meta = new PhysicalDiskMeta();
                                    if (ContainsSsdHint(model))
                                    {
                                        meta.MediaType = "SSD";
                                        meta.IsSsd = true;
                                    }

                                    // Status "OK" or an empty status keeps the default Healthy.
                                    // The three listed failure words give Unhealthy, and any other
                                    // non-empty status gives Warning.
                                    if (string.Equals(status, "Pred Fail", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(status, "Degraded", StringComparison.OrdinalIgnoreCase))
                                    {
                                        meta.HealthStatus = "Unhealthy";
                                    }
                                    else if (!string.IsNullOrEmpty(status) && !string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
                                    {
                                        meta.HealthStatus = "Warning";
                                    }

                                    physicalDisksByNumber[diskNumber] = meta;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (warnings != null) warnings.Add("讀取實體磁碟資訊略過：" + ex.Message);
                }
            }

            // The association-class fallback runs whenever no partition mapping was built,
            // including when the Storage namespace failed entirely.
            if (driveLetterToDiskNumber.Count == 0)
            {
                PopulateDriveToDiskFallback(driveLetterToDiskNumber);
            }

            // 系統碟繼承：正規化比對系統碟所屬實體媒體屬性，並存入 SystemDriveIsSsd
            PhysicalDiskMeta sysMeta = ResolvePhysicalDiskForDrive(systemDriveKey, true, physicalDisksByNumber, driveLetterToDiskNumber);
            // The system drive's media type comes from its mapped disk, or, on a single-disk
            // machine, from the only disk.
            bool systemDriveIsSsd = sysMeta != null && sysMeta.IsSsd;

            // 若系統碟在 WMI 掃描中為空或 Unknown，改以無尋道延遲（NoSeekPenalty）查詢補判
            if (!systemDriveIsSsd && (sysMeta == null || string.Equals(sysMeta.MediaType, "Unknown", StringComparison.OrdinalIgnoreCase)))
            {
                bool noSeekPenalty;
                // The NoSeekPenalty probe runs only when no metadata was found or the media type
                // is Unknown. A disk already known to be an HDD is not probed, and a failed probe
                // leaves the result false.
                if (SystemUtil.NativeMethods.TryGetDriveHasNoSeekPenalty(systemDriveKey, out noSeekPenalty))
                {
                    if (noSeekPenalty) systemDriveIsSsd = true;
                }
            }
            info.SystemDriveIsSsd = systemDriveIsSsd;

            // 使用 System.IO.DriveInfo 掃描所有固定邏輯磁碟 (C:, D:, E:) 與即時可用空間 (GetDrives)
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                for (int i = 0; i < allDrives.Length; i++)
                {
                    try
                    {
                        DriveInfo di = allDrives[i];
                        // Only fixed drives that are ready are listed; removable, network and
                        // empty optical drives are skipped.
                        if (di.DriveType != DriveType.Fixed || !di.IsReady) continue;

                        // DriveInfo.Name has the same "C:\" form as Path.GetPathRoot, so the raw
                        // comparison matches without normalising.
                        bool isSystem = string.Equals(di.Name, systemDriveLetter, StringComparison.OrdinalIgnoreCase);
                        string diKey = NormalizeDriveKey(di.Name);
                        // The only-one-disk rule applies just to the system drive. Another volume
                        // on an unmapped single-disk machine gets no metadata and goes to the
                        // probe below.
                        PhysicalDiskMeta driveMeta = ResolvePhysicalDiskForDrive(diKey, isSystem, physicalDisksByNumber, driveLetterToDiskNumber);
                        string mediaType = driveMeta != null ? driveMeta.MediaType : "Unknown";
                        if (string.Equals(mediaType, "Unknown", StringComparison.OrdinalIgnoreCase))
                        {
                            bool noSeek;
                            if (SystemUtil.NativeMethods.TryGetDriveHasNoSeekPenalty(diKey, out noSeek))
                            {
                                // The probe decides SSD or HDD for this drive's display. It can
                                // also raise SystemDriveIsSsd if the earlier system-drive probe
                                // did not. If the probe fails, the drive stays Unknown.
                                mediaType = noSeek ? "SSD" : "HDD";
                                if (isSystem && noSeek) info.SystemDriveIsSsd = true;
                            }
                        }
                        // Free space in percent with one decimal: 23.4 GB free of 100 GB gives
                        // 23.4. A zero total gives 0 instead of dividing by zero.
                        double freePct = di.TotalSize > 0 ? Math.Round((di.AvailableFreeSpace * 100.0) / di.TotalSize, 1) : 0;

                        DriveHealthInfo drive = new DriveHealthInfo();
                        drive.Name = di.Name;
                        drive.Label = string.IsNullOrEmpty(di.VolumeLabel) ? "本機磁碟" : di.VolumeLabel;
                        drive.TotalBytes = di.TotalSize;
                        drive.FreeBytes = di.AvailableFreeSpace;
                        drive.FreePercent = freePct;
                        drive.IsSystemDrive = isSystem;
                        drive.MediaType = mediaType;
                        // Without metadata the drive is reported Healthy. Reliability fields are
                        // copied only when metadata exists.
                        drive.HealthStatus = driveMeta != null ? driveMeta.HealthStatus : "Healthy";
                        if (driveMeta != null)
                        {
                            drive.TemperatureC = driveMeta.TemperatureC;
                            drive.WearPercent = driveMeta.WearPercent;
                            drive.PowerOnHours = driveMeta.PowerOnHours;
                            drive.ReadErrorsUncorrected = driveMeta.ReadErrorsUncorrected;
                        }

                        info.Drives.Add(drive);

                        if (isSystem)
                        {
                            // Free space of the system drive in GiB with two decimals: 53687091200
                            // bytes gives 50.00.
                            info.SystemDriveFreeGB = Math.Round(di.AvailableFreeSpace / (1024.0 * 1024 * 1024), 2);
                            info.SystemDriveFreePercent = freePct;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading one drive skips only that drive and records a
                        // warning.
                        if (warnings != null) warnings.Add("略過異常邏輯磁碟：" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取邏輯磁碟空間失敗：" + ex.Message);
            }
        }

        /// <summary>
        /// 將 <see cref="DriveHealthInfo"/> 的 SMART 可靠性欄位（溫度／剩餘壽命／通電時間／未修正讀取錯誤）
        /// 格式化為可直接顯示的單行緊湊字串；全數未知值時回傳空字串。
        /// </summary>
        public static string FormatDriveReliabilityText(DriveHealthInfo d)
        {
            // A null drive produces an empty string, the same as a drive with no known values.
            if (d == null) return string.Empty;

            List<string> parts = new List<string>();

            // The 0–120 window matches the range accepted when reading. Temperatures of 60 °C and
            // above get the warning prefix; 45 gives "🌡️ 45°C".
            if (d.TemperatureC >= 0 && d.TemperatureC <= 120)
            {
                if (d.TemperatureC >= 60)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "⚠️ 溫度偏高 {0}°C", d.TemperatureC));
                else
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "🌡️ {0}°C", d.TemperatureC));
            }

            if (d.WearPercent >= 0 && d.WearPercent <= 100)
            {
                // Wear is turned into remaining life, so a wear of 3 gives "SSD 壽命剩餘 97%".
                int life = 100 - d.WearPercent;
                parts.Add(string.Format(CultureInfo.InvariantCulture, "SSD 壽命剩餘 {0}%", life));
            }

            if (d.PowerOnHours >= 0)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "已通電 {0:N0} 小時", d.PowerOnHours));
            }

            // Zero uncorrected read errors are left out, just like the -1 unknown value. Only a
            // positive count is shown.
            if (d.ReadErrorsUncorrected > 0)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "⚠️ 未修正讀取錯誤 {0:N0} 次", d.ReadErrorsUncorrected));
            }

            if (parts.Count <= 0) return string.Empty;
            // Parts are joined with a full-width bar. For example, temperature 45, wear 3, 1234
            // hours and 0 errors give "🌡️ 45°C ｜ SSD 壽命剩餘 97% ｜ 已通電 1,234 小時".
            return string.Join(" ｜ ", parts.ToArray());
        }

        /// <summary>
        /// 為特定磁碟機解析實體磁碟屬性：1. 依正規化磁碟機鍵值比對，2. 若是系統碟且僅有一顆實體磁碟則直接繼承。
        /// </summary>
        private static PhysicalDiskMeta ResolvePhysicalDiskForDrive(
            string driveKey,
            bool isSystemDrive,
            Dictionary<int, PhysicalDiskMeta> physicalDisksByNumber,
            Dictionary<string, int> driveLetterToDiskNumber)
        {
            // Returns null when no disk data exists. Callers then treat the drive as Unknown media
            // with Healthy status.
            if (physicalDisksByNumber == null || physicalDisksByNumber.Count == 0)
                return null;

            if (!string.IsNullOrEmpty(driveKey) && driveLetterToDiskNumber != null)
            {
                int diskNum;
                PhysicalDiskMeta meta;
                if (driveLetterToDiskNumber.TryGetValue(driveKey, out diskNum) &&
                    physicalDisksByNumber.TryGetValue(diskNum, out meta))
                {
                    return meta;
                }
            }

            // With exactly one physical disk, the system drive must be on it, so it inherits that
            // disk even when no letter mapping was found. The loop returns its single entry.
            if (isSystemDrive && physicalDisksByNumber.Count == 1)
            {
                foreach (KeyValuePair<int, PhysicalDiskMeta> kv in physicalDisksByNumber)
                {
                    return kv.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// 標準化磁碟機鍵值 (例如 "C:" 或 "D")，確保與 DriveInfo.Name 的正規化比對完全一致 (大小寫不敏感)。
        /// </summary>
        private static string NormalizeDriveKey(string drivePath)
        {
            // Reduces any path that starts with a letter and a colon, or a bare letter, to an
            // upper-case "X:". For example, "c:\" and "d" give "C:" and "D:", while a volume GUID
            // path gives an empty string.
            if (string.IsNullOrWhiteSpace(drivePath)) return string.Empty;
            string raw = drivePath.Trim();
            if (raw.Length >= 2 && raw[1] == ':')
            {
                char c = raw[0];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    return char.ToUpperInvariant(c) + ":";
            }
            if (raw.Length == 1)
            {
                char c = raw[0];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    return char.ToUpperInvariant(c) + ":";
            }
            return string.Empty;
        }

        /// <summary>
        /// 嚴格解析 MSFT_Partition.DriveLetter 欄位，兼容 char、ushort、int 及 string 傳回，並正規化為 "C:"。
        /// </summary>
        private static string ExtractMsftPartitionDriveKey(ManagementObject obj)
        {
            // Produces keys in the same "X:" form as NormalizeDriveKey, which is needed because
            // both feed the same dictionary lookup.
            object dlObj = SafeGetRaw(obj, "DriveLetter");
            if (dlObj == null) return string.Empty;

            // '\0' is not a letter, so a partition whose DriveLetter reads as a null character
            // maps to an empty key and is skipped.
            char ch = '\0';
            if (dlObj is char)
            {
                ch = (char)dlObj;
            }
            else if (dlObj is ushort)
            {
                ch = (char)(ushort)dlObj;
            }
            else if (dlObj is int)
            {
                int iv = (int)dlObj;
                // Integer values count only from 1 to 127; anything else leaves ch at '\0'.
                if (iv > 0 && iv <= 127) ch = (char)iv;
            }
            else
            {
                // Any other type, such as a string, uses the first character of its trimmed text.
                string s = dlObj.ToString().Trim();
                if (s.Length > 0) ch = s[0];
            }

            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                return char.ToUpperInvariant(ch) + ":";
            return string.Empty;
        }

        /// <summary>
        /// 當 MSFT_Partition 完全無法取得時，透過相容 WMI 路徑 Win32_DiskDriveToDiskPartition 與 Win32_LogicalDiskToPartition 建立 DriveLetter -> DiskNumber 回退映射表。
        /// </summary>
        private static void PopulateDriveToDiskFallback(Dictionary<string, int> driveLetterToDiskNumber)
        {
            // First maps partition ids to disk numbers, then maps logical disks to partitions, and
            // joins the two.
            Dictionary<string, int> partitionToDiskIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (ManagementObjectSearcher searcher = CreateWmiSearcher("SELECT Antecedent, Dependent FROM Win32_DiskDriveToDiskPartition"))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                string antecedent = SafeGetString(obj, "Antecedent");
                                string dependent = SafeGetString(obj, "Dependent");

                                // The dependent side is a partition reference; its DeviceID, such
                                // as Disk #0, Partition #1, becomes the key that the second pass
                                // looks up.
                                Match depMatch = WmiDeviceIdRegex.Match(dependent);
                                if (!depMatch.Success) continue;
                                string partitionId = depMatch.Groups[1].Value;

                                Match antMatch = PhysicalDriveRegex.Match(antecedent);
                                int diskNum;
                                // A PHYSICALDRIVE number in the antecedent is preferred. Otherwise
                                // the disk number is taken from the "Disk #N" text inside the
                                // partition id.
                                if (antMatch.Success && int.TryParse(antMatch.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out diskNum))
                                {
                                    partitionToDiskIndex[partitionId] = diskNum;
                                }
                                else
                                {
                                    Match diskMatch = DiskNumberRegex.Match(partitionId);
                                    int diskNum2;
                                    if (diskMatch.Success && int.TryParse(diskMatch.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out diskNum2))
                                    {
                                        partitionToDiskIndex[partitionId] = diskNum2;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // The second pass has its own try, so it still runs if the first one failed, using the
            // "Disk #N" parse directly.
            try
            {
                using (ManagementObjectSearcher searcher = CreateWmiSearcher("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject obj in col)
                        {
                            using (obj)
                            {
                                string antecedent = SafeGetString(obj, "Antecedent");
                                string dependent = SafeGetString(obj, "Dependent");

                                Match depMatch = WmiDeviceIdRegex.Match(dependent);
                                if (!depMatch.Success) continue;
                                // The dependent side is a logical disk whose DeviceID, for example
                                // C:, is normalised to the dictionary key. Entries that do not
                                // look like a drive letter are skipped.
                                string driveName = NormalizeDriveKey(depMatch.Groups[1].Value);
                                if (string.IsNullOrEmpty(driveName)) continue;

                                Match antMatch = WmiDeviceIdRegex.Match(antecedent);
                                if (!antMatch.Success) continue;
                                string partitionId = antMatch.Groups[1].Value;

                                int diskNum;
                                // A partition mapped in the first pass wins. Otherwise the disk
                                // number is parsed from the partition id itself.
                                if (partitionToDiskIndex.TryGetValue(partitionId, out diskNum))
                                {
                                    driveLetterToDiskNumber[driveName] = diskNum;
                                    continue;
                                }

                                Match diskMatch = DiskNumberRegex.Match(partitionId);
                                if (diskMatch.Success && int.TryParse(diskMatch.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out diskNum))
                                {
                                    driveLetterToDiskNumber[driveName] = diskNum;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static void ScanSystemConfigRegistry(HardwareInfo info, List<string> warnings)
        {
            // Each of these registry values is null when the key or value is missing or cannot be
            // read, so consumers can tell "not set" apart from 0.
            info.HiberbootEnabled = ReadHklmDword(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled");
            info.SvcHostSplitThresholdInKB = ReadHklmDword(
                @"SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB");
            info.TdrDelay = ReadHklmDword(
                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay");

            // The privacy, delivery-optimisation and background-app checks run on every machine,
            // before the GPU gate below.
            info.PrivacyAdsOptimizationNeeded = CheckPrivacyAdsOptimizationNeeded();
            info.DeliveryOptimizationNeeded = CheckDeliveryOptimizationNeeded();
            info.BackgroundAppsOptimizationNeeded = CheckBackgroundAppsOptimizationNeeded();

            // The class-key search runs only when ScanGpu found a GPU name matching IsAmdName.
            if (!info.HasAmdGpu || info.GpuNames == null || info.GpuNames.Count == 0) return;

            try
            {
                // The display-adapter class key is opened read-only, and only its numbered device
                // subkeys are examined.
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}", false))
                {
                    if (classKey != null)
                    {
                        string[] subKeys = classKey.GetSubKeyNames();
                        string activeFallback = string.Empty;
                        int? fallbackEnableUlps = null;
                        int? fallbackEnableUlpsNA = null;

                        for (int i = 0; i < subKeys.Length; i++)
                        {
                            string sub = subKeys[i];
                            // Non-numeric subkeys are ignored.
                            if (FourDigitKeyRegex.IsMatch(sub))
                            {
                                try
                                {
                                    using (RegistryKey devKey = classKey.OpenSubKey(sub, false))
                                    {
                                        if (devKey == null) continue;

                                        string desc = devKey.GetValue("DriverDesc") as string;
                                        if (!string.IsNullOrEmpty(desc) && IsAmdName(desc))
                                        {
                                            // MatchActiveAmdGpu returns 2 when DriverDesc equals
                                            // an active GPU name after normalising, 1 when one
                                            // name contains the other, and 0 otherwise.
                                            int matchStrength = MatchActiveAmdGpu(desc, info.GpuNames);
                                            if (matchStrength == 2)
                                            {
                                                info.AmdClassRegSubPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\" + sub;
                                                info.AmdEnableUlps = ConvertToNullableInt(devKey.GetValue("EnableUlps"));
                                                info.AmdEnableUlpsNA = ConvertToNullableInt(devKey.GetValue("EnableUlps_NA"));
                                                // An exact match is recorded and ends the search at
                                                // once, replacing any weak fallback found earlier.
                                                return;
                                            }
                                            else if (matchStrength == 1 && string.IsNullOrEmpty(activeFallback))
                                            {
                                                // Only the first weak match is kept as the fallback;
                                                // later weak matches are ignored.
                                                activeFallback = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\" + sub;
                                                fallbackEnableUlps = ConvertToNullableInt(devKey.GetValue("EnableUlps"));
                                                fallbackEnableUlpsNA = ConvertToNullableInt(devKey.GetValue("EnableUlps_NA"));
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }

                        // The fallback is used only when no exact match was found. With neither,
                        // the AmdClassRegSubPath and EnableUlps fields are left untouched.
                        if (!string.IsNullOrEmpty(activeFallback))
                        {
                            info.AmdClassRegSubPath = activeFallback;
                            info.AmdEnableUlps = fallbackEnableUlps;
                            info.AmdEnableUlpsNA = fallbackEnableUlpsNA;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取顯示卡登錄機碼略過：" + ex.Message);
            }
        }

        /// <summary>
        /// 顯卡商標／註冊／版權符號 (™ ® © 以及 (TM)(R)(C))比對時屬於裝飾噪音，剝除後再做語義相符度比較，
        /// 避免僅因顯卡型號多印一個 ® 商標就被判為不相符。
        /// 不會影響型號本體的完整辨識（RX 5700 XT／RX 6700 XT 仍可精準區分）。
        /// </summary>
        private static readonly Regex GpuTrademarkRegex = new Regex(@"(?:\((?:TM|R|C)\)|[™®©])", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes trademark markers, then collapses runs of whitespace. For example, "Vendor(TM)
        /// Model ®" becomes "Vendor Model".
        /// </summary>
        private static string NormalizeGpuCompareName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string withoutTm = GpuTrademarkRegex.Replace(name, string.Empty);
            return MultiSpaceRegex.Replace(withoutTm, " ").Trim();
        }

        public static int MatchActiveAmdGpu(string driverDesc, List<string> activeGpuNames)
        {
            // Returns 0 when the description is blank or the list is null.
            if (string.IsNullOrWhiteSpace(driverDesc) || activeGpuNames == null) return 0;
            
            string normalizedDesc = NormalizeGpuCompareName(driverDesc);
            if (string.IsNullOrEmpty(normalizedDesc)) return 0;

            int strength = 0;
            for (int i = 0; i < activeGpuNames.Count; i++)
            {
                string gpu = activeGpuNames[i];
                // Only adapters whose names pass IsAmdName are compared, so a GPU from another
                // vendor in the list cannot produce a match.
                if (string.IsNullOrWhiteSpace(gpu) || !IsAmdName(gpu)) continue;
                
                string normalizedGpu = NormalizeGpuCompareName(gpu);
                if (string.IsNullOrEmpty(normalizedGpu)) continue;

                // 完全相符
                if (string.Equals(normalizedDesc, normalizedGpu, StringComparison.OrdinalIgnoreCase)) return 2;

                // 部分相符：登錄檔 DriverDesc 與 WMI 的 Win32_VideoController.Name 可能略有差異（例如簡寫 RX 5700 vs. Radeon RX 5700），
                // 任一方包含另一方時視為弱相符。
                if (normalizedGpu.IndexOf(normalizedDesc, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedDesc.IndexOf(normalizedGpu, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A weak match does not end the loop, because a later adapter may still match
                    // exactly. Once found, strength stays at 1 unless an exact match returns 2.
                    strength = 1;
                }
            }
            return strength;
        }

        private static void ScanPowerAspm(HardwareInfo info, List<string> warnings)
        {
            try
            {
                // Modern Standby (S0ix) 機型不讀取 PCIe ASPM 設定
                if (SystemUtil.NativeMethods.IsModernStandbyS0ix())
                {
                    // On machines where IsModernStandbyS0ix returns true, PcieAspmAc is set to
                    // null and no query is run, so null means "not read here".
                    info.PcieAspmAc = null;
                    return;
                }
                // The value from CommandRunner is stored as returned. If it throws, PcieAspmAc
                // keeps its previous value and a warning is added.
                info.PcieAspmAc = SystemUtil.CommandRunner.QueryPcieAspmAcValue();
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取 PCIe ASPM 電源設定略過：" + ex.Message);
            }
        }

        /// <summary>
        /// 當 Advertising ID、個人化體驗或內容建議任一項目尚未關閉時回傳 true。
        /// 以所有欄位值是否皆為 0 判定為最佳狀態；值不是 0、機碼不存在或讀取失敗皆判定為尚待優化。
        /// </summary>
        private static bool CheckPrivacyAdsOptimizationNeeded()
        {
            int? advVal = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled");
            // The checks stop at the first value that is missing or not 0. A missing key counts
            // the same as an enabled setting.
            if (!advVal.HasValue || advVal.Value != 0) return true;

            int? tailVal = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled");
            if (!tailVal.HasValue || tailVal.Value != 0) return true;

            int? lockVal = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338393Enabled");
            if (!lockVal.HasValue || lockVal.Value != 0) return true;

            int? welcVal = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353694Enabled");
            if (!welcVal.HasValue || welcVal.Value != 0) return true;

            int? sysVal = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled");
            if (!sysVal.HasValue || sysVal.Value != 0) return true;

            // Returns false only when all five values exist and equal exactly 0.
            return false;
        }

        /// <summary>
        /// 原則或設定中的 DODownloadMode 為 0 或 99 時視為已優化並回傳 false；否則回傳 true（代表有優化空間）。
        /// </summary>
        public static bool CheckDeliveryOptimizationNeeded()
        {
            // The policy value is checked first. If it holds some other value, such as 1, it does
            // not decide the result, and the config value is still checked.
            int? pol = ReadHklmDword(@"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode");
            if (pol.HasValue && (pol.Value == 0 || pol.Value == 99)) return false;

            int? cfg = ReadHklmDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Config", "DODownloadMode");
            // For example, policy 1 with config 99 returns false; policy missing with config 3
            // returns true.
            if (cfg.HasValue && (cfg.Value == 0 || cfg.Value == 99)) return false;

            return true;
        }

        /// <summary>
        /// GlobalUserDisabled == 1 時視為背景應用程式已關閉；
        /// 讀不到鍵值或 GlobalUserDisabled != 1 時一律視為需優化。
        /// </summary>
        public static bool CheckBackgroundAppsOptimizationNeeded()
        {
            int? globalUserDisabled = ReadHkcuDword(@"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled");
            // Only a value of exactly 1 counts as disabled. A missing value, 0 or any other number
            // reports that tuning is needed.
            if (globalUserDisabled.HasValue && globalUserDisabled.Value == 1) return false;
            return true;
        }

        private static int? ReadHkcuDword(string subPath, string valueName)
        {
            try
            {
                // Opened read-only. The method returns null when the key or value is missing, when
                // the value cannot be converted, or when opening throws, so callers never need
                // their own try.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subPath, false))
                {
                    if (key == null) return null;
                    return ConvertToNullableInt(key.GetValue(valueName));
                }
            }
            catch { return null; }
        }

        private static int? ReadHklmDword(string subPath, string valueName)
        {
            try
            {
                // The same behaviour as ReadHkcuDword, but under HKEY_LOCAL_MACHINE.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subPath, false))
                {
                    if (key == null) return null;
                    return ConvertToNullableInt(key.GetValue(valueName));
                }
            }
            catch { return null; }
        }

        private static int? ConvertToNullableInt(object val)
        {
            // The conversion keeps 32-bit patterns instead of failing. A uint 0xFFFFFFFF and the
            // string "4294967295" both give -1. A long of 2^32 + 1 keeps its low 32 bits and gives
            // 1.
            if (val == null) return null;
            try
            {
                // REG_DWORD 值（例如 0xFFFFFFFF）以 unchecked 轉型正規化為 int，
                // 避免 Convert.ToInt32 在大於 int.MaxValue 時拋出 OverflowException。
                if (val is int) return (int)val;
                if (val is uint) return unchecked((int)(uint)val);
                if (val is long) return unchecked((int)(long)val);

                // Strings are first parsed as unsigned so full 32-bit patterns survive. "-5" fails
                // that parse and falls through to Convert.ToInt32, which returns -5.
                string s = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
                uint uintVal;
                if (!string.IsNullOrWhiteSpace(s) && uint.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uintVal))
                {
                    return unchecked((int)uintVal);
                }

                // Values that cannot be converted, such as "abc" or a byte array, throw here, and
                // the catch returns null.
                return Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        public static bool IsAmdName(string name)
        {
            // Null or empty names are never a match. AMD64 is also in the pattern, so a name with
            // that separate word returns true as well.
            if (string.IsNullOrEmpty(name)) return false;
            // 以單字邊界比對，避免僅包含 "amd" 字串片段的名稱被誤判為 AMD 顯卡。
            return AmdAtiWordRegex.IsMatch(name);
        }

        private static readonly Regex AmdAtiWordRegex = new Regex(@"\b(?:AMD|AMD64|Radeon|ATI|FirePro|FireGL)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Static field initialisers all run before any static method of the type executes, so
        /// declaring this and the other regexes below the methods that use them is fine.
        /// </summary>
        private static readonly Regex MultiSpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Windows 11 的內部版本號為 10.0.22000 起（微軟官方門檻），但作業系統相關登錄 ProductName 常年仍會回傳 "Windows 10 ..."
        /// （微軟為相容性保留在 Caption／ProductName 內的歷史名稱），導致工具在 Windows 11 上誤報版本為 Windows 10。
        /// 當 CurrentBuild 數值確定 >= 22000 時，將 ProductName 前綴自動修正為 "Windows 11"，不影響其他後綴（Pro/Enterprise 等）。
        /// </summary>
        public static string NormalizeOsProductName(string productName, string currentBuild)
        {
            // For example, ("Windows 10 Pro", "22631") gives "Windows 11 Pro", while build
            // "19045", a non-numeric build or a name without the "Windows 10" prefix returns the
            // trimmed name unchanged. A null or blank name gives an empty string.
            string name = (productName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name)) return string.Empty;

            int buildNumber;
            if (!string.IsNullOrWhiteSpace(currentBuild) && int.TryParse(currentBuild.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out buildNumber))
            {
                if (buildNumber >= 22000 && name.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                {
                    return "Windows 11" + name.Substring("Windows 10".Length);
                }
            }

            return name;
        }

        private static bool ContainsSsdHint(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // A case-insensitive substring test against a fixed list of generic solid-state terms
            // and specific model and vendor markers. Any one hit counts as SSD. It is used on the
            // Storage friendly name when the media code is unrecognised, and on the
            // Win32_DiskDrive model.
            return text.IndexOf("SSD", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("NVMe", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Solid State", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Samsung 980", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Samsung 970", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Samsung 990", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("WD_BLACK", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("SN850", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("SN770", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("KIOXIA", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("SK hynix", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Micron", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("KINGSTON SNV", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------------
        // WMI 安全讀取輔助方法
        // ---------------------------------------------------------------------

        private static object SafeGetRaw(ManagementObject obj, string prop)
        {
            // A missing property makes the ManagementObject indexer throw, which becomes null
            // here. Callers therefore cannot tell a missing property from one that is present but
            // null.
            try { return obj[prop]; }
            catch { return null; }
        }

        private static string SafeGetString(ManagementObject obj, string prop)
        {
            try
            {
                object val = obj[prop];
                // Null and missing both become an empty string, so callers can Trim and test for
                // emptiness without null checks.
                return val == null ? string.Empty : val.ToString();
            }
            catch { return string.Empty; }
        }

        private static long SafeGetLong(ManagementObject obj, string prop)
        {
            try
            {
                object val = obj[prop];
                // Null, missing and unconvertible values all give 0, and callers such as
                // ScanOperatingSystem treat 0 as "not reported".
                return val == null ? 0 : Convert.ToInt64(val, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        private static int SafeGetInt(ManagementObject obj, string prop)
        {
            try
            {
                object val = obj[prop];
                // A uint or ulong above int.MaxValue makes Convert.ToInt32 overflow, and the catch
                // returns 0, the same as a missing value.
                return val == null ? 0 : Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        private static int SafeGetIntRange(ManagementObject obj, string prop, int minVal, int maxVal, int defaultVal)
        {
            try
            {
                object val = obj[prop];
                if (val == null) return defaultVal;
                // Converting through long means values beyond the int range are rejected by the
                // range check instead of throwing. A Temperature of 130 with the 0–120 range
                // returns the default -1.
                long l = Convert.ToInt64(val, System.Globalization.CultureInfo.InvariantCulture);
                if (l < minVal || l > maxVal) return defaultVal;
                return (int)l;
            }
            catch { return defaultVal; }
        }

        private static long SafeGetNonNegativeLong(ManagementObject obj, string prop, long defaultVal)
        {
            try
            {
                object val = obj[prop];
                if (val == null) return defaultVal;
                // CIM 可能以 ulong（Uint64）或其他整數型別傳值；超出 long 範圍者截為 long.MaxValue，負值則回傳預設值。
                if (val is ulong)
                {
                    ulong u = (ulong)val;
                    // A ulong above long.MaxValue is capped at long.MaxValue instead of
                    // overflowing, so a very large error count stays positive.
                    return u <= (ulong)long.MaxValue ? (long)u : long.MaxValue;
                }
                long l = Convert.ToInt64(val, System.Globalization.CultureInfo.InvariantCulture);
                // Negative results fall back to the default, so -1 consistently means "unknown" to
                // FormatDriveReliabilityText.
                return l >= 0 ? l : defaultVal;
            }
            catch { return defaultVal; }
        }
    }
}
