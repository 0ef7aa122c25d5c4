/*
 * Turns the finished parts of one scan into the health score. Calculate starts from 100 and adds
 * one ScoreDeduction per problem: each unmitigated event finding, each abnormal hardware reading,
 * the unwanted startup entries as one group, the default-selected optimization items as one group
 * and the reclaimable junk as one entry. The score is 100 minus the points, kept within 0-100, and
 * the grade follows the bands the UI uses: 85 and up Green, 60-84 Yellow, below 60 Red. Unknown
 * values (a blank HardwareInfo, null lists, null entries) deduct nothing, so Calculate never
 * throws and a failed scanner never costs points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Output of Calculate. Grade, GradeLabel and Score always agree, and Deductions is never null.
    /// </summary>
    public class HealthScoreResult
    {
        public int Score { get; set; }
        public string Grade { get; set; }
        public string GradeLabel { get; set; }
        public string HeadlineSummary { get; set; }
        public List<ScoreDeduction> Deductions { get; set; }

        public HealthScoreResult()
        {
            Grade = "Green";
            GradeLabel = "狀況良好";
            HeadlineSummary = string.Empty;
            Deductions = new List<ScoreDeduction>();
        }
    }

    public static class HealthScoreCalculator
    {
        /// <summary>
        /// Lower bounds of the Green and Yellow bands. A score below 85 is what makes
        /// OneClickSafeFixPlanner suggest deep repair, and DashboardView treats 60-84 as the middle
        /// band.
        /// </summary>
        private const int GreenMinScore = 85;
        private const int YellowMinScore = 60;

        // Category texts of the deductions; the fix ones match the dashboard's navigation pages.
        private const string EventCategory = "系統異常";
        private const string HardwareCategory = "硬體健康";
        private const string StartupCategory = "開機項目";
        private const string OptimizationCategory = "穩定與開機修復";
        private const string JunkCategoryName = "垃圾清理";

        private const int CriticalFindingPoints = 20;
        private const int WarningFindingPoints = 5;
        private const int StartupEntryPoints = 3;
        private const int StartupMaxPoints = 15;
        private const int OptimizationItemPoints = 4;
        private const int OptimizationMaxPoints = 20;

        private const long MB = 1024L * 1024;
        private const long GB = 1024L * MB;

        /// <summary>
        /// Takes the lists exactly as HealthScanCoordinator holds them after the optimization rules
        /// ran. Services reach the score only through the optimization items.
        /// </summary>
        public static HealthScoreResult Calculate(HardwareInfo hardware, List<EventFinding> findings, List<StartupItem> startupItems, List<JunkCategory> junkCategories, List<OptimizationItem> optimizationItems)
        {
            var result = new HealthScoreResult();
            var deductions = result.Deductions;

            AddEventDeductions(findings, deductions);
            AddHardwareDeductions(hardware, deductions);
            AddStartupAndOptimizationDeductions(startupItems, optimizationItems, deductions);
            AddJunkDeduction(junkCategories, deductions);

            int total = 0;
            for (int i = 0; i < deductions.Count; i++) total += deductions[i].Points;
            int score = Math.Max(0, Math.Min(100, 100 - total));

            result.Score = score;
            if (score >= GreenMinScore)
            {
                result.Grade = "Green";
                result.GradeLabel = "狀況良好";
                result.HeadlineSummary = deductions.Count == 0
                    ? "各項檢查皆正常，電腦目前運作穩定順暢。"
                    : $"整體狀況良好，另有 {deductions.Count} 項小地方可順手保養。";
            }
            else if (score >= YellowMinScore)
            {
                result.Grade = "Yellow";
                result.GradeLabel = "建議保養";
                result.HeadlineSummary = $"發現 {deductions.Count} 項可改善之處，建議執行「一鍵安全全套修復」恢復最佳狀態。";
            }
            else
            {
                result.Grade = "Red";
                result.GradeLabel = "需要修復";
                result.HeadlineSummary = $"發現 {deductions.Count} 項影響穩定與效能的問題，建議盡快處理下方扣分項目。";
            }
            return result;
        }

        /// <summary>
        /// One deduction per unmitigated finding: Critical 20, Warning 5. Reconciliation turns a
        /// mitigated finding into Severity Info, and Info or any other severity costs nothing.
        /// </summary>
        private static void AddEventDeductions(List<EventFinding> findings, List<ScoreDeduction> deductions)
        {
            if (findings == null) return;
            for (int i = 0; i < findings.Count; i++)
            {
                var f = findings[i];
                if (f == null || f.IsMitigated) continue;

                int points = 0;
                if (string.Equals(f.Severity, "Critical", StringComparison.OrdinalIgnoreCase)) points = CriticalFindingPoints;
                else if (string.Equals(f.Severity, "Warning", StringComparison.OrdinalIgnoreCase)) points = WarningFindingPoints;
                if (points == 0) continue;

                string title = !string.IsNullOrEmpty(f.FriendlyTitle) ? f.FriendlyTitle : f.Code;
                string reason = f.Count > 0 ? $"{title}（近 14 天發生 {f.Count} 次）" : title;
                Add(deductions, EventCategory, reason, points);
            }
        }

        /// <summary>
        /// Only readings that were actually taken count, so a blank HardwareInfo deducts nothing:
        /// a drive status other than Healthy/Unknown/blank (the same test as MainWindow's dying-disk
        /// banner), a drive at 60-120 °C (the dashboard's temperature warning; -1 is unknown), a
        /// system drive of known size with under 10% free, memory use of 85% and up (the
        /// dashboard's red level) with a known total, and a battery whose measured health is below
        /// 60% (HardwareScanner's marked-aging label; 0 means not measurable).
        /// </summary>
        private static void AddHardwareDeductions(HardwareInfo hw, List<ScoreDeduction> deductions)
        {
            if (hw == null) return;

            if (hw.Drives != null)
            {
                for (int i = 0; i < hw.Drives.Count; i++)
                {
                    var d = hw.Drives[i];
                    if (d == null) continue;

                    if (!string.IsNullOrWhiteSpace(d.HealthStatus) &&
                        !string.Equals(d.HealthStatus, "Healthy", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(d.HealthStatus, "Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        bool unhealthy = string.Equals(d.HealthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase);
                        Add(deductions, HardwareCategory,
                            $"磁碟 {d.Name} 健康狀態異常（{d.HealthStatus}），請儘速備份重要資料",
                            unhealthy ? 25 : 15);
                    }

                    if (d.TemperatureC >= 60 && d.TemperatureC <= 120)
                    {
                        Add(deductions, HardwareCategory,
                            $"磁碟 {d.Name} 溫度偏高（{d.TemperatureC}°C），建議檢查散熱與通風", 5);
                    }

                    if (d.IsSystemDrive && d.TotalBytes > 0 && d.FreePercent < 10)
                    {
                        Add(deductions, HardwareCategory,
                            string.Format(CultureInfo.InvariantCulture, "系統磁碟 {0} 剩餘空間不足（僅剩 {1:F1}%）", d.Name, d.FreePercent), 10);
                    }
                }
            }

            if (hw.TotalMemoryMB > 0 && hw.MemoryUsagePercent >= 85)
            {
                Add(deductions, HardwareCategory,
                    string.Format(CultureInfo.InvariantCulture, "記憶體使用率偏高（{0:F1}%）", hw.MemoryUsagePercent), 5);
            }

            if (hw.Battery != null && hw.Battery.HasBattery && hw.Battery.HealthPercent > 0 && hw.Battery.HealthPercent < 60)
            {
                Add(deductions, HardwareCategory,
                    string.Format(CultureInfo.InvariantCulture, "筆電電池明顯老化（健康度 {0:F1}%）", hw.Battery.HealthPercent), 5);
            }
        }

        /// <summary>
        /// A startup entry flagged orphan or bloat and the ORPHAN_/BLOAT_ item built from it (Id
        /// prefix plus the entry Id) are the same problem, so it is counted once, under the startup
        /// group. An entry costs nothing when it is protected or when its item is protected or not
        /// selected by default (the opt-in apps the engine leaves unticked). The optimization group
        /// counts the remaining non-protected, default-selected items: an item left unticked "does
        /// not affect the score" (OptimizationRuleEngine, WSearch rule).
        /// </summary>
        private static void AddStartupAndOptimizationDeductions(List<StartupItem> startupItems, List<OptimizationItem> optimizationItems, List<ScoreDeduction> deductions)
        {
            // Startup-derived items by the entry Id they were built from.
            var itemByEntryId = new Dictionary<string, OptimizationItem>(StringComparer.Ordinal);
            if (optimizationItems != null)
            {
                for (int i = 0; i < optimizationItems.Count; i++)
                {
                    string entryId = GetStartupEntryId(optimizationItems[i]);
                    if (entryId != null && !itemByEntryId.ContainsKey(entryId)) itemByEntryId[entryId] = optimizationItems[i];
                }
            }

            var listedEntryIds = new HashSet<string>(StringComparer.Ordinal);
            int orphanCount = 0;
            int bloatCount = 0;
            if (startupItems != null)
            {
                for (int i = 0; i < startupItems.Count; i++)
                {
                    var s = startupItems[i];
                    if (s == null) continue;
                    string id = s.Id ?? string.Empty;
                    listedEntryIds.Add(id);
                    if (s.IsProtected || (!s.IsOrphan && !s.IsKnownBloat)) continue;

                    OptimizationItem opt;
                    if (itemByEntryId.TryGetValue(id, out opt) && (opt.IsProtected || !opt.DefaultSelected)) continue;

                    // Orphan outranks bloat, as in the rule engine.
                    if (s.IsOrphan) orphanCount++;
                    else bloatCount++;
                }
            }

            if (orphanCount + bloatCount > 0)
            {
                var parts = new List<string>();
                if (orphanCount > 0) parts.Add($"{orphanCount} 個失效的開機啟動項");
                if (bloatCount > 0) parts.Add($"{bloatCount} 個非必要的開機自啟動程式");
                Add(deductions, StartupCategory,
                    "發現 " + string.Join("、", parts.ToArray()) + "，拖慢開機速度",
                    Math.Min(StartupMaxPoints, (orphanCount + bloatCount) * StartupEntryPoints));
            }

            int pending = 0;
            if (optimizationItems != null)
            {
                for (int i = 0; i < optimizationItems.Count; i++)
                {
                    var o = optimizationItems[i];
                    if (o == null || o.IsProtected || !o.DefaultSelected) continue;
                    string entryId = GetStartupEntryId(o);
                    if (entryId != null && listedEntryIds.Contains(entryId)) continue;
                    pending++;
                }
            }

            if (pending > 0)
            {
                Add(deductions, OptimizationCategory,
                    $"有 {pending} 項建議的安全優化設定尚未套用",
                    Math.Min(OptimizationMaxPoints, pending * OptimizationItemPoints));
            }
        }

        /// <summary>
        /// Returns the startup entry Id behind an ORPHAN_, BLOAT_ or PROTECTED_ item, or null for
        /// any other item.
        /// </summary>
        private static string GetStartupEntryId(OptimizationItem item)
        {
            if (item == null || item.Id == null) return null;
            if (item.Id.StartsWith("ORPHAN_", StringComparison.Ordinal)) return item.Id.Substring(7);
            if (item.Id.StartsWith("BLOAT_", StringComparison.Ordinal)) return item.Id.Substring(6);
            if (item.Id.StartsWith("PROTECTED_", StringComparison.Ordinal)) return item.Id.Substring(10);
            return null;
        }

        /// <summary>
        /// Sums EstimatedBytes of the default-selected categories, the same basis as
        /// TotalReclaimableBytes. Under 100 MB costs nothing; then 5, 10 from 1 GB and 15 from 5 GB.
        /// </summary>
        private static void AddJunkDeduction(List<JunkCategory> junkCategories, List<ScoreDeduction> deductions)
        {
            if (junkCategories == null) return;
            long bytes = 0;
            for (int i = 0; i < junkCategories.Count; i++)
            {
                var c = junkCategories[i];
                if (c != null && c.DefaultSelected) bytes += c.EstimatedBytes;
            }

            int points = bytes >= 5 * GB ? 15 : (bytes >= GB ? 10 : (bytes >= 100 * MB ? 5 : 0));
            if (points == 0) return;

            string size = bytes >= GB
                ? string.Format(CultureInfo.InvariantCulture, "{0:F1} GB", bytes / (double)GB)
                : string.Format(CultureInfo.InvariantCulture, "{0:F0} MB", bytes / (double)MB);
            Add(deductions, JunkCategoryName, $"約 {size} 暫存檔與快取可安全清理", points);
        }

        private static void Add(List<ScoreDeduction> deductions, string category, string reason, int points)
        {
            deductions.Add(new ScoreDeduction { Category = category, Reason = reason, Points = points });
        }
    }
}
