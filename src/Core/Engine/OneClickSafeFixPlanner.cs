/*
 * Turns a health report into a one-click plan and judges the result afterwards. BuildPlan keeps
 * only optimization items that are selected by default, safe or low risk, not protected, not
 * already applied, carry at least one action and are not excluded by IsExcludedFromOneClick. It
 * splits them into admin and user lists. It does the same for junk categories, skipping fixed
 * excluded ids and empty categories, and sums their estimated size. The counts and NeedsElevation
 * follow from the four lists. ShouldSuggestDeepRepair reads a later report to decide whether
 * deeper repair should be offered.
 */
using System;
using System.Collections.Generic;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Output of BuildPlan; the lists are never null, and the totals and NeedsElevation are set
    /// only at the end of BuildPlan.
    /// </summary>
    public class OneClickSafeFixPlan
    {
        public List<OptimizationItem> AdminOptimizations { get; set; }
        public List<OptimizationItem> UserOptimizations { get; set; }
        public List<string> AdminJunkCategoryIds { get; set; }
        public List<string> UserJunkCategoryIds { get; set; }
        public long EstimatedJunkBytes { get; set; }
        public int TotalFixCount { get; set; }
        public int TotalJunkCategoryCount { get; set; }
        public bool NeedsElevation { get; set; }

        public OneClickSafeFixPlan()
        {
            AdminOptimizations = new List<OptimizationItem>();
            UserOptimizations = new List<OptimizationItem>();
            AdminJunkCategoryIds = new List<string>();
            UserJunkCategoryIds = new List<string>();
        }
    }

    /// <summary>
    /// Result holder for a one-click run. The string fields start empty and SkippedRunningApps
    /// starts as an empty list, so readers need no null checks.
    /// </summary>
    public class OneClickFixSummary
    {
        public int ScoreBefore { get; set; }
        public string GradeBeforeLabel { get; set; }
        public int ScoreAfter { get; set; }
        public string GradeAfterLabel { get; set; }
        public int FixesAppliedCount { get; set; }
        public string SnapshotId { get; set; }
        public int JunkFilesDeleted { get; set; }
        public int JunkFilesSkipped { get; set; }
        public long JunkBytesFreed { get; set; }
        public double MemoryFreedMB { get; set; }
        public string MemoryBoostMessage { get; set; }
        public bool HasPartialWarning { get; set; }
        public string WarningDetail { get; set; }
        public bool SuggestDeepRepair { get; set; }
        public List<string> SkippedRunningApps { get; set; }
        public string WebNavigationTip { get; set; }

        public OneClickFixSummary()
        {
            GradeBeforeLabel = string.Empty;
            GradeAfterLabel = string.Empty;
            SnapshotId = string.Empty;
            MemoryBoostMessage = string.Empty;
            WarningDetail = string.Empty;
            SkippedRunningApps = new List<string>();
            WebNavigationTip = string.Empty;
        }
    }

    public static class OneClickSafeFixPlanner
    {
        /// <summary>
        /// Only "Safe" or "Low" pass, ignoring case and surrounding spaces; null, blank or any
        /// other level such as "Medium" gives false.
        /// </summary>
        public static bool IsSafeOrLowRisk(string riskLevel)
        {
            if (string.IsNullOrWhiteSpace(riskLevel))
            {
                return false;
            }

            string rl = riskLevel.Trim();
            return string.Equals(rl, "Safe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rl, "Low", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null item counts as excluded. Otherwise an item is excluded when its RuleId or Id is
        /// RULE_DISABLE_WSEARCH, ignoring case and spaces.
        /// </summary>
        public static bool IsExcludedFromOneClick(OptimizationItem item)
        {
            if (item == null)
            {
                return true;
            }

            if (string.Equals((item.RuleId ?? string.Empty).Trim(), "RULE_DISABLE_WSEARCH", StringComparison.OrdinalIgnoreCase)
                || string.Equals((item.Id ?? string.Empty).Trim(), "RULE_DISABLE_WSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An item is also excluded by behaviour, whatever its id: any SetServiceStart action
            // whose target is WSearch rules it out.
            if (item.Actions != null)
            {
                for (int i = 0; i < item.Actions.Count; i++)
                {
                    FixAction action = item.Actions[i];
                    if (action != null && string.Equals((action.ActionType ?? string.Empty).Trim(), "SetServiceStart", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals((action.TargetKey ?? string.Empty).Trim(), "WSearch", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null report yields an empty plan whose counts are zero and NeedsElevation false.
        /// </summary>
        public static OneClickSafeFixPlan BuildPlan(HealthReport report)
        {
            OneClickSafeFixPlan plan = new OneClickSafeFixPlan();
            if (report == null)
            {
                return plan;
            }

            HashSet<string> optimizationDedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> junkDedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (report.OptimizationItems != null)
            {
                for (int i = 0; i < report.OptimizationItems.Count; i++)
                {
                    OptimizationItem item = report.OptimizationItems[i];
                    if (item == null)
                    {
                        continue;
                    }

                    if (IsExcludedFromOneClick(item))
                    {
                        continue;
                    }

                    bool defaultSelected = item.DefaultSelected;
                    bool protectedItem = item.IsProtected;
                    bool alreadyApplied = item.IsAlreadyApplied;
                    bool safeOrLow = IsSafeOrLowRisk(item.RiskLevel);

                    // All four conditions must hold. For example, a Low-risk item selected by
                    // default but already applied is left out.
                    if (!defaultSelected || protectedItem || alreadyApplied || !safeOrLow)
                    {
                        continue;
                    }

                    if (item.Actions == null || item.Actions.Count == 0)
                    {
                        continue;
                    }

                    // An action list made only of null entries counts as having no action, and the
                    // item is skipped.
                    bool hasAction = false;
                    for (int a = 0; a < item.Actions.Count; a++)
                    {
                        if (item.Actions[a] != null)
                        {
                            hasAction = true;
                            break;
                        }
                    }

                    if (!hasAction)
                    {
                        continue;
                    }

                    // Only the first item with a given non-empty Id is kept, ignoring case. Items
                    // with an empty or null Id are never deduplicated, so each of them can be
                    // added.
                    string id = (item.Id ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(id) && !optimizationDedup.Add(id))
                    {
                        continue;
                    }

                    // FixExecutorService.ItemRequiresAdmin decides the list, and the admin list
                    // drives NeedsElevation below.
                    if (FixExecutorService.ItemRequiresAdmin(item))
                    {
                        plan.AdminOptimizations.Add(item);
                    }
                    else
                    {
                        plan.UserOptimizations.Add(item);
                    }
                }
            }

            if (report.JunkCategories != null)
            {
                for (int j = 0; j < report.JunkCategories.Count; j++)
                {
                    JunkCategory category = report.JunkCategories[j];
                    if (category == null || !category.DefaultSelected)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(category.Id))
                    {
                        continue;
                    }

                    string id = category.Id.Trim();
                    // These ids are never cleaned by one click; both naming styles of each are
                    // checked.
                    if (string.Equals(id, "RecycleBin", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(id, "recycle_bin", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(id, "WindowsUpdateCache", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(id, "windows_update_cache", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(id, "WindowsDnsCache", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(id, "windows_dns_cache", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Deduplication runs before the emptiness check, so a later duplicate is
                    // skipped even when the first copy of that id was itself dropped as empty.
                    if (!junkDedup.Add(id))
                    {
                        continue;
                    }

                    // A category with zero estimated bytes but a positive file count is still
                    // included, and it adds nothing to the byte total.
                    if (category.EstimatedBytes <= 0 && category.FileCount <= 0)
                    {
                        continue;
                    }

                    if (category.RequiresAdmin)
                    {
                        plan.AdminJunkCategoryIds.Add(id);
                    }
                    else
                    {
                        plan.UserJunkCategoryIds.Add(id);
                    }

                    // Only positive estimates are summed. For example, a 200 MB user category and
                    // an admin category with 0 bytes and 3 files give two categories, 200 MB and
                    // NeedsElevation true.
                    if (category.EstimatedBytes > 0)
                    {
                        plan.EstimatedJunkBytes += category.EstimatedBytes;
                    }
                }
            }

            // Totals are derived from the lists, so the lists must be complete before this point.
            plan.TotalFixCount = plan.AdminOptimizations.Count + plan.UserOptimizations.Count;
            plan.TotalJunkCategoryCount = plan.AdminJunkCategoryIds.Count + plan.UserJunkCategoryIds.Count;
            plan.NeedsElevation = plan.AdminOptimizations.Count > 0 || plan.AdminJunkCategoryIds.Count > 0;
            return plan;
        }

        /// <summary>
        /// A null report never suggests repair. A score below 85 always does: 84 gives true, while
        /// 85 gives true only if some event finding is not mitigated.
        /// </summary>
        public static bool ShouldSuggestDeepRepair(HealthReport afterReport)
        {
            if (afterReport == null)
            {
                return false;
            }

            if (afterReport.Score < 85)
            {
                return true;
            }

            // Null findings are ignored, and the first unmitigated one is enough to return true.
            if (afterReport.EventFindings != null)
            {
                for (int i = 0; i < afterReport.EventFindings.Count; i++)
                {
                    EventFinding finding = afterReport.EventFindings[i];
                    if (finding != null && !finding.IsMitigated)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
