/*
 * Turns one scan snapshot (hardware facts, event-log findings, startup entries and services) into
 * a list of proposed fixes. Each fix is an OptimizationItem holding zero or more FixAction
 * records, and each record describes one registry write, service start-type change, power setting
 * or startup quarantine. Evaluate replaces a null HardwareInfo and then runs every rule in a fixed
 * order, and each rule appends to one shared list. The services rule reads that list to gather
 * SetServiceStart targets already emitted, then hands them to the timed-out-service step so no
 * service gets two start-type changes. Protection comes from each entry's IsProtected flag,
 * TaiwanSafeWhitelist, and path checks that keep Windows-owned services out of the dynamic rule.
 */
using System;
using System.Collections.Generic;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Every member is static and reads only its arguments plus the ServiceRules table, so each
    /// Evaluate call builds a fresh, independent list.
    /// </summary>
    public static class OptimizationRuleEngine
    {
        /// <summary>
        /// Returns items in rule order. Null lists are accepted because each rule returns early on
        /// them. The order matters: EvaluateServicesRule scans the items already present, so
        /// anything a rule must contribute to that scan has to run before it.
        /// </summary>
        public static List<OptimizationItem> Evaluate(HardwareInfo hw, IList<EventFinding> events, IList<StartupItem> startups, IList<ServiceStatusItem> services)
        {
            var items = new List<OptimizationItem>();
            // Several rules read hw members without checking for null, so a missing HardwareInfo
            // is replaced by a newly constructed one before any rule runs.
            hw = hw ?? new HardwareInfo();

            // Startup items never carry SetServiceStart actions, so running them first has no
            // effect on the later service de-duplication.
            EvaluateStartupRules(startups, items);
            EvaluateFastStartupRule(hw, events, items);
            EvaluateSvcHostSplitRule(hw, items);
            // Must run before EvaluateServicesRule, so that its SetServiceStart action for the
            // external events service is already in items when targets are collected.
            EvaluateAmdGpuTdrRule(hw, events, services, items);
            EvaluateUniversalGpuTdrRule(hw, events, items);
            // Collects the SetServiceStart targets already in items and passes them, together with
            // its own, to the timed-out-service step.
            EvaluateServicesRule(hw, events, services, items);
            // Runs after the services rule, so its WSearch action is not among the targets that
            // step collected.
            EvaluateWindowsSearchRule(hw, services, items);
            EvaluatePrivacyAdsRule(hw, items);
            EvaluateDeliveryOptimizationRule(hw, items);
            EvaluateBackgroundAppsRule(hw, items);

            return items;
        }

        /// <summary>
        /// Emits at most one item per startup entry, checking in priority order: a locked protected
        /// notice, then an orphan cleanup, then a bloat removal. A null list returns at once, and
        /// null entries are skipped.
        /// </summary>
        private static void EvaluateStartupRules(IList<StartupItem> startups, List<OptimizationItem> items)
        {
            if (startups == null) return;

            for (int i = 0; i < startups.Count; i++)
            {
                var item = startups[i];
                if (item == null) continue;

                // Protection outranks every other state: an orphan or bloat entry that is flagged
                // or whitelisted yields only the locked item. Name is passed for both name
                // arguments, and Command and ExecutablePath are joined with a space into one text
                // for matching.
                if (item.IsProtected || PelviMex.Core.Safety.TaiwanSafeWhitelist.IsProtected(item.Name, item.Name, item.Command + " " + item.ExecutablePath))
                {
                    // Check runs again with the same arguments only to obtain a reason text. The
                    // entry's own ProtectedReason wins when it is non-empty.
                    var check = PelviMex.Core.Safety.TaiwanSafeWhitelist.Check(item.Name, item.Name, item.Command + " " + item.ExecutablePath);
                    string reason = !string.IsNullOrEmpty(item.ProtectedReason) ? item.ProtectedReason : check.Reason;
                    // The locked item has no actions and is never selected, so applying selected
                    // fixes cannot touch it. Its PROTECTED_ prefix keeps its Id apart from the
                    // ORPHAN_ and BLOAT_ Ids built from the same entry Id.
                    items.Add(new OptimizationItem
                    {
                        Id = "PROTECTED_" + item.Id,
                        RuleId = "RULE_STARTUP_PROTECTED",
                        Category = "Protected",
                        Title = $"🛡️ 已自動保護開機項目：{item.Name}",
                        PlainExplanation = $"此項目屬於「{reason}」，為避免影響報稅、網銀、通訊或系統防護，PC Sentinel 電腦哨兵已鎖定為永久保護，不會停用或移除。",
                        ImpactSummary = "安全白名單鎖定（不可勾選）",
                        RiskLevel = "Protected",
                        IsProtected = true,
                        ProtectedReason = reason,
                        RequiresAdmin = false,
                        DefaultSelected = false,
                        IsSelected = false
                    });
                    continue;
                }

                // Orphan is tested before bloat with else-if, so an entry that is both produces
                // only the orphan cleanup.
                if (item.IsOrphan)
                {
                    // Only registry values or shortcut files (.lnk / .url) are cleaned; other file entries are left alone.
                    if (string.IsNullOrEmpty(item.FilePath) || item.FilePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                    {
                        // Preselected because the entry points at a program file that no longer
                        // exists. AddStartupRemovalAction then attaches the single action that
                        // removes it.
                        var opt = new OptimizationItem
                        {
                            Id = "ORPHAN_" + item.Id,
                            RuleId = "RULE_STARTUP_ORPHAN",
                            Category = "Startup",
                            Title = $"清理失效的開機啟動項：{item.Name}",
                            PlainExplanation = $"系統開機時仍嘗試啟動「{item.Name}」，但對應的主程式檔案已不存在（{item.ExecutablePath}）。清理此殘留設定可避免開機無謂搜尋與報錯。",
                            ImpactSummary = "消除無效開機殘留，備份後可隨時還原",
                            RiskLevel = "Safe",
                            RequiresAdmin = item.RequiresAdmin,
                            DefaultSelected = true,
                            IsSelected = true
                        };

                        AddStartupRemovalAction(opt, item);
                        items.Add(opt);
                    }
                }
                else if (item.IsKnownBloat)
                {
                    // Same filter as the orphan branch: a bloat entry whose FilePath is a
                    // non-shortcut file yields no item at all.
                    if (string.IsNullOrEmpty(item.FilePath) || item.FilePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || item.FilePath.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                    {
                        // Apps the scanner marks as user-wanted are still offered but start
                        // unticked. For example, when isUserWantedOptIn is true, DefaultSelected
                        // and IsSelected are false and the milder explanation and impact texts are
                        // used.
                        bool isUserWantedOptIn = PelviMex.Core.Scanners.StartupScanner.IsUserWantedOptInApp(item.Name, item.ExecutablePath);

                        var opt = new OptimizationItem
                        {
                            Id = "BLOAT_" + item.Id,
                            RuleId = "RULE_STARTUP_BLOAT",
                            Category = "Startup",
                            Title = $"取消非必要開機自啟動：{item.Name}",
                            PlainExplanation = isUserWantedOptIn 
                                ? $"「{item.Name}」為常見常用應用程式，目前設定為開機自動執行。為避免影響您的使用習慣，此項預設不勾選；若您希望加速開機，可自行勾選取消自啟動（仍可隨時從桌面開啟）。"
                                : $"「{item.Name}」設定為開機自動執行，會拖慢進入桌面的速度並常駐佔用記憶體。取消開機自啟動後，您仍可隨時從桌面或開始功能表手動開啟使用。",
                            ImpactSummary = isUserWantedOptIn ? "常見常用軟體（預設保留不自動停用，可依需求自行勾選）" : "加快開機速度、減少背景記憶體佔用",
                            RiskLevel = "Safe",
                            RequiresAdmin = item.RequiresAdmin,
                            DefaultSelected = !isUserWantedOptIn,
                            IsSelected = !isUserWantedOptIn
                        };

                        AddStartupRemovalAction(opt, item);
                        items.Add(opt);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the action from where the entry was found: a non-empty FilePath means a file to
        /// quarantine, otherwise a registry value to delete. Both branches use startup.Name as
        /// ValueName, so for registry entries Name must equal the startup value's name.
        /// RequiresAdmin is copied from the startup entry.
        /// </summary>
        private static void AddStartupRemovalAction(OptimizationItem item, StartupItem startup)
        {
            var action = new FixAction
            {
                RequiresAdmin = startup.RequiresAdmin
            };

            if (!string.IsNullOrEmpty(startup.FilePath))
            {
                action.ActionType = "QuarantineStartupFile";
                action.TargetKey = startup.FilePath;
                action.ValueName = startup.Name;
                action.TargetDescription = "移至隔離備份匣的啟動捷徑：" + startup.FilePath;
            }
            else
            {
                action.ActionType = "DeleteRegistryValue";
                // Example: RegistryHive "HKCU" and RegistrySubKey
                // "Software\Microsoft\Windows\CurrentVersion\Run" give TargetKey
                // "HKCU\Software\Microsoft\Windows\CurrentVersion\Run". A null hive or subkey
                // interpolates as an empty segment.
                action.TargetKey = $"{startup.RegistryHive}\\{startup.RegistrySubKey}";
                action.ValueName = startup.Name;
                action.TargetDescription = $"移除開機登錄值 {startup.RegistryHive}\\{startup.RegistrySubKey} -> {startup.Name}";
            }
            item.Actions.Add(action);
        }

        /// <summary>
        /// Fires only when the system drive is an SSD, HiberbootEnabled reads exactly 1, and there
        /// is evidence of boot trouble: any unmitigated BOOT29 count, or a KP41 count of at least
        /// two. Example: KP41 = 1 with no BOOT29 emits nothing, while KP41 = 2 emits the item.
        /// </summary>
        private static void EvaluateFastStartupRule(HardwareInfo hw, IList<EventFinding> events, List<OptimizationItem> items)
        {
            if (!hw.SystemDriveIsSsd) return;
            // A null reading, or any value other than 1, leaves this rule silent.
            if (hw.HiberbootEnabled == null || hw.HiberbootEnabled.Value != 1) return;

            bool boot29 = GetEventCount(events, "BOOT29") > 0;
            int kp41Count = GetEventCount(events, "KP41");

            if (!boot29 && kp41Count < 2) return;

            var item = new OptimizationItem
            {
                Id = "RULE_FAST_STARTUP",
                RuleId = "RULE_FAST_STARTUP",
                Category = "Stability",
                Title = "關閉 Windows 快速啟動（解決開機喚醒異常）",
                PlainExplanation = "您的電腦使用 SSD 固態硬碟，但近期事件記錄顯示快速啟動（休眠還原）曾與硬體驅動發生衝突。關閉快速啟動後，每次開機都是乾淨完整的啟動，SSD 開機依然快速且大幅減少異常重開機。",
                ImpactSummary = "修正 Kernel-Boot 29 / 異常斷電風險",
                RiskLevel = "Safe",
                RequiresAdmin = true,
                DefaultSelected = true,
                IsSelected = true
            };

            // A single HKLM DWORD write turns fast startup off, which is why the item requires
            // admin.
            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                ValueName = "HiberbootEnabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "將 HiberbootEnabled 設為 0（關閉快速啟動）",
                RequiresAdmin = true
            });

            items.Add(item);
        }

        /// <summary>
        /// Applies to a known memory size up to 8704 MB (8 * 1024 + 512), so an 8 GB machine that
        /// reports slightly above 8192 MB still qualifies. For example, 8100 and 8600 qualify and
        /// 16384 does not. A zero or negative TotalMemoryMB is treated as unknown and skipped.
        /// </summary>
        private static void EvaluateSvcHostSplitRule(HardwareInfo hw, List<OptimizationItem> items)
        {
            if (hw.TotalMemoryMB <= 0) return;
            // Only trigger for systems with roughly eight or fewer GB of memory.
            if (hw.TotalMemoryMB > 8 * 1024 + 512) return;

            // Skipped when the current threshold is already 8388608 KB (8 * 1024 * 1024, the 8 GB
            // written below) or more; the value is converted to uint before comparing. A null
            // reading counts as below the target, so the write is proposed.
            if (hw.SvcHostSplitThresholdInKB != null && (uint)hw.SvcHostSplitThresholdInKB.Value >= 8388608u) return;

            var item = new OptimizationItem
            {
                Id = "RULE_SVCHOST_SPLIT",
                RuleId = "RULE_SVCHOST_SPLIT",
                Category = "Memory",
                Title = "最佳化系統服務記憶體合併門檻（釋放 300~500 MB RAM）",
                PlainExplanation = $"偵測到本機記憶體為 {hw.TotalMemoryMB / 1024.0:F1} GB。Windows 10/11 預設將每個背景服務拆分成獨立的 svchost 行程，在 8GB 以下記憶體環境會額外消耗數百 MB 記憶體。調高合併門檻至 8GB 可有效減少記憶體負擔，重新開機後生效。",
                ImpactSummary = "重開機後可減少數十個背景行程、釋放記憶體",
                RiskLevel = "Safe",
                RequiresAdmin = true,
                DefaultSelected = true,
                IsSelected = true
            };

            // DesiredValue equals the skip threshold above, so once it is applied a later scan no
            // longer triggers this rule.
            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKLM\SYSTEM\CurrentControlSet\Control",
                ValueName = "SvcHostSplitThresholdInKB",
                DesiredValue = "8388608",
                ValueKind = "DWord",
                TargetDescription = "將 SvcHostSplitThresholdInKB 設為 8388608 (8GB)",
                RequiresAdmin = true
            });

            items.Add(item);
        }

        /// <summary>
        /// Requires HasAmdGpu and at least one unmitigated DISPLAY4101, LKE141 or ATIECLXX finding.
        /// It then gathers only the changes not already in place and puts them all into one item.
        /// </summary>
        private static void EvaluateAmdGpuTdrRule(HardwareInfo hw, IList<EventFinding> events, IList<ServiceStatusItem> services, List<OptimizationItem> items)
        {
            if (!hw.HasAmdGpu) return;

            bool hasRecentGpuCrash = GetEventCount(events, "DISPLAY4101") > 0 ||
                                     GetEventCount(events, "LKE141") > 0 ||
                                     GetEventCount(events, "ATIECLXX") > 0;

            if (!hasRecentGpuCrash) return;

            var fixActions = new List<FixAction>();

            // 1. AMD External Events Utility Service
            var amdExtSvc = FindService(services, "AMD External Events Utility");
            // The service is found by exact service name. It is left alone when already Disabled
            // (StartType 4) or whitelisted. TargetKey is the same name, so EvaluateServicesRule
            // later sees it as an existing SetServiceStart target.
            if (amdExtSvc != null && amdExtSvc.StartType != 4 && !PelviMex.Core.Safety.TaiwanSafeWhitelist.IsProtected(amdExtSvc.ServiceName, amdExtSvc.DisplayName, amdExtSvc.ImagePath))
            {
                fixActions.Add(new FixAction
                {
                    ActionType = "SetServiceStart",
                    TargetKey = "AMD External Events Utility",
                    ValueName = "Start",
                    DesiredValue = "4",
                    ValueKind = "DWord",
                    TargetDescription = "停用易當機的 AMD External Events Utility 輔助服務",
                    RequiresAdmin = true
                });
            }

            // 2. AMD Driver Sub-class registry tunings
            if (!string.IsNullOrEmpty(hw.AmdClassRegSubPath))
            {
                // A null EnableUlps reading is treated as enabled and gets a write. EnableUlps_NA
                // below is written only when it was read and is non-zero.
                if (hw.AmdEnableUlps == null || hw.AmdEnableUlps.Value != 0)
                {
                    fixActions.Add(new FixAction
                    {
                        ActionType = "SetRegistryDword",
                        TargetKey = @"HKLM\" + hw.AmdClassRegSubPath,
                        ValueName = "EnableUlps",
                        DesiredValue = "0",
                        ValueKind = "DWord",
                        TargetDescription = "停用 AMD ULPS 超低功耗喚醒省電狀態 (EnableUlps=0)",
                        RequiresAdmin = true
                    });
                }

                if (hw.AmdEnableUlpsNA != null && hw.AmdEnableUlpsNA.Value != 0)
                {
                    fixActions.Add(new FixAction
                    {
                        ActionType = "SetRegistryDword",
                        TargetKey = @"HKLM\" + hw.AmdClassRegSubPath,
                        ValueName = "EnableUlps_NA",
                        DesiredValue = "0",
                        ValueKind = "DWord",
                        TargetDescription = "停用 AMD ULPS_NA 超低功耗設定 (EnableUlps_NA=0)",
                        RequiresAdmin = true
                    });
                }
            }

            // 3. PCIe ASPM setting
            if (hw.PcieAspmAc != null && hw.PcieAspmAc.Value != 0)
            {
                // Only a read, non-zero AC ASPM value triggers; null adds nothing. SetPowerAspm
                // targets a power-scheme path rather than a registry key.
                fixActions.Add(new FixAction
                {
                    ActionType = "SetPowerAspm",
                    TargetKey = @"SCHEME_CURRENT\SUB_PCIEXPRESS\ASPM",
                    ValueName = "AC",
                    DesiredValue = "0",
                    ValueKind = "DWord",
                    TargetDescription = "關閉 PCIe 連結狀態電源管理 (ASPM=0)",
                    RequiresAdmin = true
                });
            }

            // 4. TdrDelay threshold
            if (hw.TdrDelay == null || hw.TdrDelay.Value < 8)
            {
                // Raises TdrDelay to 8 seconds when it is lower or unread. For example, 2 or null
                // triggers the write, while 8 or 10 leaves it alone.
                fixActions.Add(new FixAction
                {
                    ActionType = "SetRegistryDword",
                    TargetKey = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                    ValueName = "TdrDelay",
                    DesiredValue = "8",
                    ValueKind = "DWord",
                    TargetDescription = "將顯示卡 TDR 逾時等待門檻由預設 2 秒放寬為 8 秒",
                    RequiresAdmin = true
                });
            }

            // Returning here avoids an item with no actions when every setting already matches.
            if (fixActions.Count == 0) return;

            // Actions is set to fixActions outright rather than filled through Add as the other
            // rules do.
            var item = new OptimizationItem
            {
                    Id = "RULE_AMD_GPU_TDR",
                    RuleId = "RULE_AMD_GPU_TDR",
                    Category = "Display",
                    Title = "修復 AMD 顯示卡喚醒黑屏與驅動無回應問題",
                    PlainExplanation = "偵測到您的電腦使用 AMD 顯示卡，且近期出現畫面無回應、TDR 逾時或輔助程式當機。此修復將關閉顯卡省電斷連機制（ULPS / PCIe ASPM）、放寬顯示卡等待時間至 8 秒並停用易當機的輔助服務，完全不影響正常畫面輸出。",
                    ImpactSummary = "大幅減少螢幕短暫黑屏、閃爍與顯卡驅動當機",
                    RiskLevel = "Low",
                    RequiresAdmin = true,
                    DefaultSelected = true,
                    IsSelected = true,
                    Actions = fixActions
                };
            items.Add(item);
        }

        /// <summary>
        /// Covers non-AMD machines only: when HasAmdGpu is true it returns even if the AMD rule
        /// emitted nothing. It watches only DISPLAY4101 and LKE141, and it applies the same
        /// TdrDelay and ASPM conditions without the driver-subkey and service changes.
        /// </summary>
        private static void EvaluateUniversalGpuTdrRule(HardwareInfo hw, IList<EventFinding> events, List<OptimizationItem> items)
        {
            if (hw == null) return;
            if (hw.HasAmdGpu) return; // 避免與 AMD 專屬規則重複

            bool hasRecentGpuCrash = GetEventCount(events, "DISPLAY4101") > 0 ||
                                     GetEventCount(events, "LKE141") > 0;

            if (!hasRecentGpuCrash) return;

            var fixActions = new List<FixAction>();
            if (hw.TdrDelay == null || hw.TdrDelay.Value < 8)
            {
                fixActions.Add(new FixAction
                {
                    ActionType = "SetRegistryDword",
                    TargetKey = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                    ValueName = "TdrDelay",
                    DesiredValue = "8",
                    ValueKind = "DWord",
                    TargetDescription = "將顯示卡 TDR 逾時等待門檻由預設 2 秒放寬為 8 秒",
                    RequiresAdmin = true
                });
            }

            if (hw.PcieAspmAc != null && hw.PcieAspmAc.Value != 0)
            {
                fixActions.Add(new FixAction
                {
                    ActionType = "SetPowerAspm",
                    TargetKey = @"SCHEME_CURRENT\SUB_PCIEXPRESS\ASPM",
                    ValueName = "AC",
                    DesiredValue = "0",
                    ValueKind = "DWord",
                    TargetDescription = "關閉 PCIe 連結狀態電源管理 (ASPM=0)",
                    RequiresAdmin = true
                });
            }

            // No item when TdrDelay is already at least 8 and ASPM is either unread or already 0.
            if (fixActions.Count == 0) return;

            var item = new OptimizationItem
            {
                    Id = "RULE_GPU_TDR_UNIVERSAL",
                    RuleId = "RULE_GPU_TDR_UNIVERSAL",
                    Category = "Display",
                    Title = "穩定化顯示卡驅動逾時與電源設定（適用 NVIDIA / Intel 顯卡）",
                    PlainExplanation = "偵測到近期出現顯示卡驅動無回應（Event 4101）或硬體逾時重設（LiveKernelEvent 141）。此修復會將 Windows 顯卡逾時等待門檻由預設 2 秒放寬為 8 秒，並在支援的機型上關閉 PCIe ASPM 省電斷連，有效降低畫面閃爍或短暫黑屏風險。",
                    ImpactSummary = "降低顯示卡驅動逾時黑屏與畫面無回應風險（不影響畫質與效能）",
                    RiskLevel = "Low",
                    RequiresAdmin = true,
                    DefaultSelected = true,
                    IsSelected = true,
                    Actions = fixActions
                };
            items.Add(item);
        }

        /// <summary>
        /// Gated only by PrivacyAdsOptimizationNeeded. All five writes go to HKCU, so no elevation
        /// is needed, and the item starts unticked, so it applies only if the user selects it.
        /// </summary>
        private static void EvaluatePrivacyAdsRule(HardwareInfo hw, List<OptimizationItem> items)
        {
            if (hw == null || !hw.PrivacyAdsOptimizationNeeded) return;

            var item = new OptimizationItem
            {
                Id = "RULE_WINDOWS_PRIVACY_ADS",
                RuleId = "RULE_WINDOWS_PRIVACY_ADS",
                Category = "隱私防護",
                Title = "關閉 Windows 廣告追蹤與推播建議（隱私防護）",
                PlainExplanation = "關閉 Windows 廣告追蹤 ID、設定頁與開始功能表推廣建議，減少背景推播並保護隱私，完全不影響系統更新，隨時可一鍵還原。",
                ImpactSummary = "降低系統廣告追蹤與干擾性推播（不影響系統更新，免管理員權限且隨時可一鍵還原）",
                RiskLevel = "Safe",
                RequiresAdmin = false,
                DefaultSelected = false,
                IsSelected = false
            };

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
                ValueName = "Enabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉 Windows 廣告識別碼追蹤 (AdvertisingInfo\\Enabled = 0)",
                RequiresAdmin = false
            });

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy",
                ValueName = "TailoredExperiencesWithDiagnosticDataEnabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉診斷資料個人化廣告建議 (TailoredExperiencesWithDiagnosticDataEnabled = 0)",
                RequiresAdmin = false
            });

            // The numbered SubscribedContent value names are used exactly as written; each of the
            // two is set to 0.
            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                ValueName = "SubscribedContent-338393Enabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉設定頁面建議推廣內容 (SubscribedContent-338393Enabled = 0)",
                RequiresAdmin = false
            });

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                ValueName = "SubscribedContent-353694Enabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉設定頁面推薦內容 (SubscribedContent-353694Enabled = 0)",
                RequiresAdmin = false
            });

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                ValueName = "SystemPaneSuggestionsEnabled",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉開始功能表應用程式推廣建議 (SystemPaneSuggestionsEnabled = 0)",
                RequiresAdmin = false
            });

            items.Add(item);
        }

        /// <summary>
        /// Gated by DeliveryOptimizationNeeded and preselected. It writes DODownloadMode = 0 under
        /// both the Policies key and the CurrentVersion Config key, both in HKLM, hence
        /// RequiresAdmin.
        /// </summary>
        private static void EvaluateDeliveryOptimizationRule(HardwareInfo hw, List<OptimizationItem> items)
        {
            if (hw == null || !hw.DeliveryOptimizationNeeded) return;

            var item = new OptimizationItem
            {
                Id = "RULE_DELIVERY_OPTIMIZATION",
                RuleId = "RULE_DELIVERY_OPTIMIZATION",
                Category = "系統架構設定",
                Title = "關閉 Windows 更新「傳遞優化」P2P 背景上傳（保護網路頻寬與 C 槽空間）",
                PlainExplanation = "Windows 預設會開啟「傳遞優化 (Delivery Optimization)」，在背景將您的電腦當成 P2P 種子節點，默默上傳更新檔案給區域網路或網際網路上的其他電腦，常導致遊戲或影音爆 ping 卡頓，並在 C 槽堆積大量快取檔案。關閉此項可完全停止背景 P2P 上傳，Windows 更新仍會直接從微軟官方伺服器安全下載，且隨時可一鍵還原。",
                ImpactSummary = "停止背景偷偷上傳更新檔、杜絕網路爆 ping 延遲與 C 槽隱藏空間佔用（隨時可一鍵還原）",
                RiskLevel = "Safe",
                RequiresAdmin = true,
                DefaultSelected = true,
                IsSelected = true
            };

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
                ValueName = "DODownloadMode",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "關閉更新傳遞優化 P2P 共享模式 (DODownloadMode = 0)",
                RequiresAdmin = true
            });

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Config",
                ValueName = "DODownloadMode",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "將本機傳遞優化設定鎖定為僅 HTTP 官方下載 (DODownloadMode = 0)",
                RequiresAdmin = true
            });

            items.Add(item);
        }

        /// <summary>
        /// Gated by BackgroundAppsOptimizationNeeded, and both values live under HKCU. The two
        /// values have opposite polarity: GlobalUserDisabled is set to 1 and
        /// BackgroundAppGlobalToggle to 0, and per their descriptions both turn background apps
        /// off.
        /// </summary>
        private static void EvaluateBackgroundAppsRule(HardwareInfo hw, List<OptimizationItem> items)
        {
            if (hw == null || !hw.BackgroundAppsOptimizationNeeded) return;

            var item = new OptimizationItem
            {
                Id = "RULE_BACKGROUND_APPS",
                RuleId = "RULE_BACKGROUND_APPS",
                Category = "系統架構設定",
                Title = "關閉 Windows 非必要背景應用常駐（釋放記憶體與減輕負擔）",
                PlainExplanation = "Windows 預設允許大量內建應用（如 3D 檢視器、紙牌、地圖、推播工具等）在背景持續喚醒常駐，白白佔用 300MB ~ 800MB 記憶體。關閉背景常駐後，這些應用在您主動點擊開啟時依舊能完全正常運作，關閉時則徹底釋放記憶體，隨時可一鍵還原。",
                ImpactSummary = "釋放背景常駐記憶體與減少無謂喚醒，維持系統輕快（免管理員權限，隨時可一鍵還原）",
                RiskLevel = "Safe",
                RequiresAdmin = false,
                DefaultSelected = true,
                IsSelected = true
            };

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications",
                ValueName = "GlobalUserDisabled",
                DesiredValue = "1",
                ValueKind = "DWord",
                TargetDescription = "關閉使用者層級背景應用常駐喚醒 (GlobalUserDisabled = 1)",
                RequiresAdmin = false
            });

            item.Actions.Add(new FixAction
            {
                ActionType = "SetRegistryDword",
                TargetKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Search",
                ValueName = "BackgroundAppGlobalToggle",
                DesiredValue = "0",
                ValueKind = "DWord",
                TargetDescription = "停用全域背景應用開關 (BackgroundAppGlobalToggle = 0)",
                RequiresAdmin = false
            });

            items.Add(item);
        }
        /// <summary>
        /// Works in two passes: services named in a fixed table are disabled (Start 4), then
        /// timed-out automatic services are proposed for Manual. It needs a non-empty service list,
        /// and it reads hw members directly, relying on Evaluate having replaced a null hw.
        /// </summary>
        private static void EvaluateServicesRule(HardwareInfo hw, IList<EventFinding> events, IList<ServiceStatusItem> services, List<OptimizationItem> items)
        {
            if (services == null || services.Count == 0) return;

            // SysMain is only offered on SSD systems with roughly 8 GB of memory or less.
            bool isSysMainSafeToDisable = hw.SystemDriveIsSsd && hw.TotalMemoryMB > 0 && hw.TotalMemoryMB <= 8 * 1024 + 512;

            // Collect the set of service names that other rules already emit
            // SetServiceStart actions for, so the generic per-service rule does not
            // propose a duplicate or conflicting action for the same service.
            var existingActionTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: if the AMD GPU rule already holds a SetServiceStart for the external events
            // service, that name enters the set, and a later timed-out finding for the same
            // service is skipped.
            for (int existingIndex = 0; existingIndex < items.Count; existingIndex++)
            {
                var existingItem = items[existingIndex];
                if (existingItem == null || existingItem.Actions == null) continue;

                for (int actionIndex = 0; actionIndex < existingItem.Actions.Count; actionIndex++)
                {
                    if (string.Equals(existingItem.Actions[actionIndex].ActionType, "SetServiceStart", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(existingItem.Actions[actionIndex].TargetKey))
                    {
                        existingActionTargets.Add(existingItem.Actions[actionIndex].TargetKey);
                    }
                }
            }

            for (int i = 0; i < ServiceRules.Length; i++)
            {
                var rule = ServiceRules[i];
                // SysMain is the only row with RequireSsdLowRam, so it alone depends on
                // isSysMainSafeToDisable; every other row is checked on all machines.
                if (rule.RequireSsdLowRam && !isSysMainSafeToDisable) continue;

                var svc = FindService(services, rule.ServiceName);
                // Missing services, already Disabled ones (StartType 4) and flagged ones are
                // skipped. Matching uses the exact service name only, never the display name.
                if (svc == null || svc.StartType == 4 || svc.IsProtected) continue;
                if (PelviMex.Core.Safety.TaiwanSafeWhitelist.IsProtected(svc.ServiceName, svc.DisplayName, svc.ImagePath)) continue;

                // Id and TargetKey take ServiceName from the scanned service, so their casing
                // follows the system rather than the table row.
                var item = new OptimizationItem
                {
                    Id = "SVC_" + svc.ServiceName,
                    RuleId = "RULE_SERVICES_OPTIMIZE",
                    Category = "Service",
                    Title = $"停用非必要或異常背景服務：{rule.FriendlyName}",
                    PlainExplanation = rule.Explanation,
                    ImpactSummary = "減少背景常駐負擔與開機錯誤記錄（可一鍵還原）",
                    RiskLevel = "Safe",
                    RequiresAdmin = true,
                    DefaultSelected = true,
                    IsSelected = true
                };

                item.Actions.Add(new FixAction
                {
                    ActionType = "SetServiceStart",
                    TargetKey = svc.ServiceName,
                    ValueName = "Start",
                    DesiredValue = "4",
                    ValueKind = "DWord",
                    TargetDescription = $"將服務 {svc.ServiceName} 啟動類型設為已停用 (4)",
                    RequiresAdmin = true
                });

                // Register this action target so the dynamic timed-out service rule
                // (EvaluateDynamicTimedOutServices) skips re-emitting a duplicate
                // SetServiceStart for the same service.
                existingActionTargets.Add(svc.ServiceName);

                items.Add(item);
            }

            // Dynamic timed-out service handling.
            EvaluateDynamicTimedOutServices(events, services, existingActionTargets, items);
        }


        /// <summary>
        /// Offers disabling the search indexer as an opt-in: Medium risk and unticked by default.
        /// Any start type other than Disabled qualifies.
        /// </summary>
        private static void EvaluateWindowsSearchRule(HardwareInfo hw, IList<ServiceStatusItem> services, List<OptimizationItem> items)
        {
            if (services == null || services.Count == 0) return;

            // "WSearch" is the Windows Search service short name.
            var wsSvc = FindService(services, "WSearch");
            if (wsSvc == null) return;

            // Honor a user's manual Disabled service state (StartType == 4).

            if (wsSvc.StartType == 4) return;

            // Skip when the service belongs to the embedded Taiwan safe-app whitelist, so a protected service is never flagged.
            if (wsSvc.IsProtected || PelviMex.Core.Safety.TaiwanSafeWhitelist.IsProtected(wsSvc.ServiceName, wsSvc.DisplayName, wsSvc.ImagePath)) return; 

            // The hint prepended to the explanation depends on hw: a system drive known to be
            // non-SSD gets the HDD hint, and an SSD drive or a null hw gets the generic one.
            string ssdHint = (hw != null && !hw.SystemDriveIsSsd)
                ? "偵測到系統碟為傳統硬碟 (HDD) 或非 SSD，停用背景索引對緩解磁碟 100% 佔用與卡頓特別有感。"
                : "適用於老舊電腦或系統經常因背景建立索引造成傳統硬碟／磁碟 100% 佔用與卡頓之情境。";

            var item = new OptimizationItem
            {
                Id = "RULE_DISABLE_WSEARCH",
                RuleId = "RULE_DISABLE_WSEARCH",
                Category = "Service",
                Title = "停用 Windows Search 背景索引服務 (WSearch)（進階可選）",
                PlainExplanation = $"{ssdHint} Windows Search 服務會在背景持續掃描檔案建立搜尋索引。⚠️ 注意：停用後「檔案總管」與「Outlook」的即時搜尋速度將會變慢（仍可搜尋但耗時較久）；此項預設不勾選且不影響健康評分，隨時可於「安心還原」一鍵完整復原（自動恢復原啟動設定與服務運行狀態）。",
                ImpactSummary = "降低老機／傳統硬碟 100% 磁碟佔用；檔案總管與 Outlook 即時搜尋將變慢（隨時可於安心還原一鍵完整復原）",
                RiskLevel = "Medium",
                RequiresAdmin = true,
                DefaultSelected = false,
                IsSelected = false
            };

            item.Actions.Add(new FixAction
            {
                ActionType = "SetServiceStart",
                TargetKey = wsSvc.ServiceName,
                ValueName = "Start",
                DesiredValue = "4",
                ValueKind = "DWord",
                TargetDescription = $"將 Windows Search 服務 ({wsSvc.ServiceName}) 啟動類型設為已停用 (4)",
                RequiresAdmin = true
            });

            items.Add(item);
        }

        // Dynamic timed-out service handling: for each third-party automatic service that timed out
        // at boot and passes every protection check, emit one low-risk change to Manual startup.
        private static void EvaluateDynamicTimedOutServices(IList<EventFinding> events, IList<ServiceStatusItem> services,
            HashSet<string> emittedServices, List<OptimizationItem> items)
        {
            // Needs events and a non-empty service list. Only the first SCM_TIMEOUT finding is
            // read, and its IsMitigated flag is not consulted here, unlike in GetEventCount.
            if (events == null || services == null || services.Count == 0) return;

            EventFinding timeoutFinding = null;
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i] != null && string.Equals(events[i].Code, "SCM_TIMEOUT", StringComparison.OrdinalIgnoreCase))
                {
                    timeoutFinding = events[i];
                    break;
                }
            }

            // Nothing to do when that finding lists no affected services.
            if (timeoutFinding == null || timeoutFinding.AffectedServices == null || timeoutFinding.AffectedServices.Count == 0) return;

            for (int i = 0; i < timeoutFinding.AffectedServices.Count; i++)
            {
                var detail = timeoutFinding.AffectedServices[i];
                if (detail == null || string.IsNullOrWhiteSpace(detail.ServiceName)) continue;

                // Lookup goes through ServiceScanner.FindServiceByEventName. Whatever service it
                // returns, that service's ServiceName is the key checked against emittedServices.
                var svc = FindServiceByNameOrDisplay(services, detail.ServiceName);
                // Example: two affected entries that resolve to the same service produce one item,
                // because the first adds the name to emittedServices before the loop moves on.
                if (svc == null || emittedServices.Contains(svc.ServiceName) || !IsSafeForDynamicManualTimeoutRule(svc)) continue;

                // Example: DisplayName "Foo Updater" with ServiceName "FooSvc" gives "Foo Updater
                // (FooSvc)"; a blank DisplayName gives just "FooSvc".
                string displayLabel = string.IsNullOrWhiteSpace(svc.DisplayName) ? svc.ServiceName : $"{svc.DisplayName} ({svc.ServiceName})";

                // Medium risk and unticked, so the user must opt in. detail.Count from the finding
                // is shown in the explanation text.
                var item = new OptimizationItem
                {
                    Id = "SVC_TIMEOUT_" + svc.ServiceName,
                    RuleId = "RULE_SERVICE_TIMEOUT_MANUAL",
                    Category = "Service",
                    Title = $"將近期開機逾時之第三方服務改為手動啟動：{displayLabel}",
                    PlainExplanation = $"近 14 天系統事件記錄顯示第三方背景服務「{displayLabel}」在開機時發生 {detail.Count} 次啟動逾時或失敗（每次最長可拖慢開機 30 秒）。將其從「自動啟動」改為「手動啟動 (Manual)」可避免開機卡住，需要該軟體時仍可正常喚起運作。",
                    ImpactSummary = "消除開機服務 30 秒逾時卡頓（採保守手動模式、非停用，隨時可一鍵還原）",
                    RiskLevel = "Medium",
                    RequiresAdmin = true,
                    DefaultSelected = false,
                    IsSelected = false
                };

                // Start 3 is Manual, as the action's own description states, so the service can
                // still be started on demand, unlike the Start 4 used by the table rule.
                item.Actions.Add(new FixAction
                {
                    ActionType = "SetServiceStart",
                    TargetKey = svc.ServiceName,
                    ValueName = "Start",
                    DesiredValue = "3",
                    ValueKind = "DWord",
                    TargetDescription = $"將第三方逾時服務 {svc.ServiceName} 啟動類型設為手動啟動 (3)",
                    RequiresAdmin = true
                });

                emittedServices.Add(svc.ServiceName);
                items.Add(item);
            }
        }

        /// <summary>
        /// Flags obvious Microsoft / Windows core ServiceItem instances that must never be optimized away:
        /// a null item, a ServiceName or DisplayName containing "Microsoft" or "Windows", an ImagePath containing
        /// "svchost.exe", an executable under the Windows folder, System32 or SysWOW64, or an empty resolved path.
        /// </summary>
        public static bool IsMicrosoftOrWindowsCoreService(ServiceStatusItem svc)
        {
            // Every uncertain case answers true (core), so a caller that leaves core services
            // alone never acts on a null item or an unresolvable path.
            if (svc == null) return true;
            // These are plain substring matches, so "WindowsUpdaterHelper" or "My Windows Tool"
            // also counts as core.
            if (ContainsIgnoreCase(svc.ServiceName, "Microsoft") || ContainsIgnoreCase(svc.ServiceName, "Windows")) return true;
            if (ContainsIgnoreCase(svc.DisplayName, "Microsoft") || ContainsIgnoreCase(svc.DisplayName, "Windows")) return true;

            string rawPath = svc.ImagePath ?? string.Empty;
            if (ContainsIgnoreCase(rawPath, "svchost.exe")) return true;

            // ExtractExecutablePath reduces the raw ImagePath to an executable path, and an empty
            // result stops here as core.
            string resolvedExecutable = PelviMex.Core.Scanners.StartupScanner.ExtractExecutablePath(rawPath);
            if (string.IsNullOrWhiteSpace(resolvedExecutable)) return true; // never silently ignore empty / unknown resolution

            string normalizedExecutable = resolvedExecutable.Replace('/', '\\').Trim();
            string windowsRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windowsRoot))
            {
                // The trailing backslash keeps sibling folders from matching: with root
                // C:\Windows, C:\Windows\foo.exe matches but C:\WindowsApps\x.exe does not.
                string normalizedWinDir = windowsRoot.Replace('/', '\\').TrimEnd('\\') + "\\";
                if (normalizedExecutable.StartsWith(normalizedWinDir, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Catches System32 or SysWOW64 anywhere in the path, whatever the detected Windows
            // root is.
            if (ContainsIgnoreCase(normalizedExecutable, "\\System32\\") || ContainsIgnoreCase(normalizedExecutable, "\\SysWOW64\\")) return true;

            return false;
        }

        /// <summary>
        /// All-or-nothing eligibility check: a ServiceItem may only produce the dynamic Manual-startup
        /// recommendation after every protection path passes.
        /// </summary>
        public static bool IsSafeForDynamicManualTimeoutRule(ServiceStatusItem svc)
        {
            // Checks run in order and any failure returns false: Automatic start type, a name, no
            // protection, no Microsoft or Windows keyword in names or raw path, no svchost, no
            // unexpanded Windows variable, then an absolute drive path outside the Windows
            // folders.
            if (svc == null) return false;
            if (svc.StartType != 2) return false; // require original StartType to be Automatic (2)
            if (string.IsNullOrWhiteSpace(svc.ServiceName)) return false;
            if (svc.IsProtected || PelviMex.Core.Safety.TaiwanSafeWhitelist.IsProtected(svc.ServiceName, svc.DisplayName, svc.ImagePath)) return false;

            string serviceName = svc.ServiceName ?? string.Empty;
            string displayName = svc.DisplayName ?? string.Empty;
            string rawPath = svc.ImagePath ?? string.Empty;

            // Stricter than IsMicrosoftOrWindowsCoreService because the raw path is searched too.
            // For example, C:\Program Files\Microsoft Foo\x.exe is rejected here.
            if (ContainsIgnoreCase(serviceName, "Microsoft") || ContainsIgnoreCase(serviceName, "Windows") ||
                ContainsIgnoreCase(displayName, "Microsoft") || ContainsIgnoreCase(displayName, "Windows") ||
                ContainsIgnoreCase(rawPath, "Microsoft") || ContainsIgnoreCase(rawPath, "Windows")) return false;

            if (ContainsIgnoreCase(rawPath, "svchost.exe")) return false;
            // Unexpanded %SystemRoot% or %WinDir% references are rejected before resolution,
            // because the later comparisons work only on literal paths.
            if (ContainsIgnoreCase(rawPath, "%SystemRoot%") || ContainsIgnoreCase(rawPath, "%WinDir%")) return false;

            string resolvedExecutable = PelviMex.Core.Scanners.StartupScanner.ExtractExecutablePath(rawPath);
            if (string.IsNullOrWhiteSpace(resolvedExecutable)) return false;

            string fileName = string.Empty;
            // In .NET Framework, Path.GetFileName throws on invalid path characters; here that
            // makes the service ineligible.
            try { fileName = System.IO.Path.GetFileName(resolvedExecutable); } catch { return false; }
            if (string.IsNullOrWhiteSpace(fileName) || string.Equals(fileName, "svchost.exe", StringComparison.OrdinalIgnoreCase)) return false;

            string normalizedExec = resolvedExecutable.Replace('/', '\\').Trim();
            if (normalizedExec.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) ||
                normalizedExec.StartsWith(@"SysWOW64\", StringComparison.OrdinalIgnoreCase)) return false;

            // Requires an absolute drive-letter path of the form letter, colon, backslash.
            // D:\Apps\svc.exe passes, while \\server\share\svc.exe and a bare svc.exe fail.
            if (normalizedExec.Length < 3 || !((normalizedExec[0] >= 'A' && normalizedExec[0] <= 'Z') || (normalizedExec[0] >= 'a' && normalizedExec[0] <= 'z')) ||
                normalizedExec[1] != ':' || normalizedExec[2] != '\\') return false;

            // These folder-name checks apply anywhere in the path, so D:\Windows\x.exe on a second
            // drive is rejected even though it is not the detected root.
            if (ContainsIgnoreCase(normalizedExec, @"\Windows\") || ContainsIgnoreCase(normalizedExec, @"\System32\") || ContainsIgnoreCase(normalizedExec, @"\SysWOW64\")) return false;

            // A final check against the detected Windows root itself; the trailing backslash
            // ensures only paths inside that folder match.
            string windowsRootEval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windowsRootEval))
            {
                string normalizedWinDir = windowsRootEval.TrimEnd('\\') + "\\";
                if (normalizedExec.StartsWith(normalizedWinDir, StringComparison.OrdinalIgnoreCase)) return false;
            }

            return true;
        }

        /// <summary>
        /// Thin wrapper that routes event-derived names through ServiceScanner's matcher instead of
        /// the exact-name FindService.
        /// </summary>
        private static ServiceStatusItem FindServiceByNameOrDisplay(IList<ServiceStatusItem> services, string candidate)
        {
            return PelviMex.Core.Scanners.ServiceScanner.FindServiceByEventName(services, candidate);
        }

        /// <summary>
        /// A null or empty source or keyword returns false, so a missing name never matches a
        /// keyword.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string keyword)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(keyword)) return false;
            return source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the Count of the first matching finding that is not mitigated (case-insensitive
        /// code), not a sum. For example, a mitigated KP41 with Count 5 followed by an unmitigated
        /// KP41 with Count 1 yields 1. Returns 0 for a null list or no match.
        /// </summary>
        private static int GetEventCount(IList<EventFinding> events, string code)
        {
            if (events == null) return 0;
            // Skip findings already covered by a mitigation.
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i] != null && !events[i].IsMitigated && string.Equals(events[i].Code, code, StringComparison.OrdinalIgnoreCase))
                    return events[i].Count;
            }
            return 0;
        }

        /// <summary>
        /// Matches ServiceName exactly (case-insensitive) and returns the first hit. Display names
        /// are never consulted, and null entries are skipped.
        /// </summary>
        private static ServiceStatusItem FindService(IList<ServiceStatusItem> services, string serviceName)
        {
            if (services == null) return null;
            for (int i = 0; i < services.Count; i++)
            {
                if (services[i] != null && string.Equals(services[i].ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                    return services[i];
            }
            return null;
        }

        /// <summary>
        /// One row of the fixed service table: the service name to match, the label and explanation
        /// copied into the item, and whether the row requires isSysMainSafeToDisable.
        /// </summary>
        private class TargetServiceRule
        {
            public string ServiceName { get; set; }
            public string FriendlyName { get; set; }
            public string Explanation { get; set; }
            public bool RequireSsdLowRam { get; set; }

            public TargetServiceRule(string svcName, string friendly, string explanation, bool requireSsdLowRam)
            {
                ServiceName = svcName;
                FriendlyName = friendly;
                Explanation = explanation;
                RequireSsdLowRam = requireSsdLowRam;
            }
        }

        /// <summary>
        /// Row order sets the order of the emitted service items. Each row disables its service
        /// (Start 4) when the service exists, is not already Disabled and is not protected.
        /// </summary>
        private static readonly TargetServiceRule[] ServiceRules = new[]
        {
            new TargetServiceRule("gupdate", "Google 自動更新核心服務 (gupdate)", "此背景更新服務偶爾會在開機時發生 30 秒逾時報錯；停用不影響 Chrome 瀏覽器正常開啟，您仍可從 Chrome 關於頁面手動更新。", false),
            new TargetServiceRule("cvhsvc", "舊版 Office Starter 虛擬化服務 (cvhsvc)", "已淘汰的 Office 2010 Starter 元件，常在背景持續寫入系統錯誤記錄並拖慢開機。", false),
            new TargetServiceRule("sftlist", "舊版 Office 應用程式虛擬化清單 (sftlist)", "舊版 Office Starter 相依元件，停用可消除不必要的開機錯誤訊息。", false),
            new TargetServiceRule("sftvsa", "舊版 Office 虛擬化輔助服務 (sftvsa)", "舊版 Office Starter 相依元件，停用可避免背景錯誤累積。", false),
            new TargetServiceRule("SystemUsageReportSvc_QUEENCREEK", "Intel 系統使用量回報服務", "Intel 驅動輔助遙測程式，常在背景佔用 CPU 與磁碟，停用不影響硬體驅動運作。", false),
            new TargetServiceRule("ESRV_SVC_QUEENCREEK", "Intel 能源遙測服務 (ESRV)", "Intel 背景統計回報服務，停用可減少背景系統負擔。", false),
            new TargetServiceRule("USER_ESRV_SVC_QUEENCREEK", "Intel 使用者能源遙測服務", "Intel 背景統計回報服務，停用可釋放背景資源。", false),
            new TargetServiceRule("Intel(R) SUR QC SAM", "Intel SUR QC SAM 遙測服務", "Intel 診斷統計回報服務，非系統運作必要項目。", false),
            new TargetServiceRule("SysMain", "Windows SysMain (Superfetch) 預先載入服務", "在配備固態硬碟 (SSD) 且記憶體 8GB 以下的電腦上，SysMain 預載快取效益低反而佔用寶貴記憶體與 SSD 寫入量，停用可讓系統更輕快。", true),
            new TargetServiceRule("DiagTrack", "Windows 診斷追蹤與使用體驗遙測 (DiagTrack)", "負責向微軟傳送診斷資料的背景服務，停用可降低網路與記憶體消耗且不影響系統更新。", false),
            new TargetServiceRule("MSMQ", "Microsoft 訊息佇列服務 (MSMQ)", "企業伺服器開發用途元件，一般個人電腦幾乎不使用，停用可節省背景資源。", false)
        };
    }
}
