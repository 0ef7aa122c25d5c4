/*
 * Applies the optimization items the user selected. Every FixAction is first checked against the
 * rules that BackupRestoreService checks again when it restores: the registry pairs that
 * OptimizationRuleEngine writes, the three startup Run keys, the Startup folders, service names,
 * start types and protection, and the ASPM values. The state of every admitted action is then
 * captured and saved as one restore point, and only after that save succeeds are the actions
 * applied, each in its own try. An item counts as applied when all its actions went through. The
 * static rules here are shared with the restore path, so whatever this class changes, restoring
 * its snapshot can put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelviMex.Core.Safety;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// 優化修復執行器：先備份（建立還原點）再逐項套用，所有寫入範圍與還原時的白名單一致。
    /// </summary>
    public class FixExecutorService
    {
        private readonly BackupRestoreService _backupSvc;

        /// <summary>
        /// Key and value name of every SetRegistryDword that OptimizationRuleEngine emits, keys in
        /// the normalized form. A pair missing here is refused on write and on restore.
        /// </summary>
        private static readonly string[][] AllowedRegistryWritePairs = new[]
        {
            new[] { @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled" },
            new[] { @"HKLM\SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB" },
            new[] { @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338393Enabled" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353694Enabled" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled" },
            new[] { @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode" },
            new[] { @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Config", "DODownloadMode" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled" },
            new[] { @"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle" }
        };

        /// <summary>
        /// The AMD rule writes EnableUlps and EnableUlps_NA under the display adapter's instance
        /// key, which HardwareScanner finds as a four-digit subkey of the display class.
        /// </summary>
        private static readonly Regex AmdDisplayClassKeyRegex = new Regex(
            @"^HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\\{4d36e968-e325-11ce-bfc1-08002be10318\}\\[0-9]{4}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly string[] AmdDisplayClassValueNames = { "EnableUlps", "EnableUlps_NA" };

        /// <summary>
        /// The Run keys StartupScanner reads, and so the only keys whose values a startup removal
        /// may delete.
        /// </summary>
        private static readonly string[] AllowedStartupRunKeys =
        {
            @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
        };

        private const string ServicesKeyPrefix = @"HKLM\SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// Services Windows needs at boot or logon. They may be set to automatic (a restore) but
        /// never to manual or disabled. None of them is a target of OptimizationRuleEngine.
        /// </summary>
        private static readonly HashSet<string> CriticalServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "PlugPlay", "Power", "EventLog",
            "BrokerInfrastructure", "SystemEventsBroker", "CoreMessagingRegistrar", "ProfSvc", "UserManager",
            "gpsvc", "Schedule", "Winmgmt", "CryptSvc", "Dnscache", "Dhcp", "nsi", "BFE", "mpssvc", "WinDefend"
        };

        public FixExecutorService(BackupRestoreService backupSvc)
        {
            _backupSvc = backupSvc ?? new BackupRestoreService();
        }

        /// <summary>One admitted action with the values its checks produced and its backup record.</summary>
        private class PlannedAction
        {
            public FixAction Action;
            public string Target;
            public int Value;
            public BackupActionRecord Record;
        }

        /// <summary>
        /// 備份後逐項套用所選優化。備份失敗時不變更任何設定（Success 為 false、SnapshotId 為空）。
        /// </summary>
        public FixExecutionResult ExecuteSelectedItems(List<OptimizationItem> items)
        {
            var result = new FixExecutionResult();
            var planned = new List<KeyValuePair<OptimizationItem, List<PlannedAction>>>();
            int refusedItems = 0;

            // 1. Checks. An item with one refused action is left out whole, so no item is applied
            // halfway because of a rule.
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    OptimizationItem item = items[i];
                    if (item == null || item.Actions == null)
                    {
                        continue;
                    }

                    var actions = new List<PlannedAction>();
                    for (int a = 0; a < item.Actions.Count; a++)
                    {
                        if (item.Actions[a] != null)
                        {
                            actions.Add(new PlannedAction { Action = item.Actions[a] });
                        }
                    }
                    if (actions.Count == 0)
                    {
                        continue;
                    }

                    if (item.IsProtected)
                    {
                        refusedItems++;
                        result.Logs.Add("[安全攔截] 受保護項目不予變更：" + ItemLabel(item));
                        continue;
                    }

                    string error = null;
                    for (int a = 0; a < actions.Count && error == null; a++)
                    {
                        error = CheckAction(actions[a]);
                    }
                    if (error != null)
                    {
                        refusedItems++;
                        result.Logs.Add("[拒絕] " + ItemLabel(item) + "：" + error);
                        continue;
                    }

                    planned.Add(new KeyValuePair<OptimizationItem, List<PlannedAction>>(item, actions));
                }
            }

            if (planned.Count == 0)
            {
                result.Success = false;
                result.Message = refusedItems > 0
                    ? "所選項目未通過安全檢查，未變更任何設定。"
                    : "沒有可套用的優化項目。";
                return result;
            }

            // 2. Backup. The id is made here because quarantined shortcuts go into a folder named
            // after it; a capture or save that throws ends the run before anything is changed.
            string snapshotId = "snap_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var records = new List<BackupActionRecord>();
            try
            {
                int shortcutIndex = 0;
                var kept = new List<KeyValuePair<OptimizationItem, List<PlannedAction>>>();
                for (int p = 0; p < planned.Count; p++)
                {
                    var itemRecords = new List<BackupActionRecord>();
                    string error = null;
                    List<PlannedAction> actions = planned[p].Value;
                    for (int a = 0; a < actions.Count && error == null; a++)
                    {
                        actions[a].Record = CaptureAction(actions[a], snapshotId, ref shortcutIndex);
                        error = CheckCapturedRecord(actions[a]);
                        itemRecords.Add(actions[a].Record);
                    }

                    if (error != null)
                    {
                        refusedItems++;
                        result.Logs.Add("[拒絕] " + ItemLabel(planned[p].Key) + "：" + error);
                        continue;
                    }

                    kept.Add(planned[p]);
                    records.AddRange(itemRecords);
                }
                planned = kept;

                if (planned.Count == 0)
                {
                    result.Success = false;
                    result.Message = "所選項目未通過安全檢查，未變更任何設定。";
                    return result;
                }

                string summary = planned.Count == 1
                    ? "套用優化前自動備份：" + ItemLabel(planned[0].Key)
                    : string.Format("套用優化前自動備份：{0} 等 {1} 項", ItemLabel(planned[0].Key), planned.Count);
                _backupSvc.CreateAndSaveSnapshotWithId(snapshotId, summary, records);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.SnapshotId = string.Empty;
                result.Message = "建立還原點備份失敗，為確保安全未變更任何設定：" + ex.Message;
                result.Logs.Add("[備份失敗] " + ex.Message);
                return result;
            }

            result.SnapshotId = snapshotId;
            result.Logs.Add("[備份] 已建立還原點：" + snapshotId);

            // 3. Apply. Each action runs on its own, so one failure leaves the others applied and
            // the snapshot can still restore them.
            int appliedItems = 0;
            int failedItems = 0;
            for (int p = 0; p < planned.Count; p++)
            {
                bool allApplied = true;
                List<PlannedAction> actions = planned[p].Value;
                for (int a = 0; a < actions.Count; a++)
                {
                    try
                    {
                        result.Logs.Add("[成功] " + ApplyAction(actions[a]));
                    }
                    catch (Exception ex)
                    {
                        allApplied = false;
                        result.Logs.Add(string.Format("[失敗] {0}（{1}）：{2}", ActionLabel(actions[a].Action), ItemLabel(planned[p].Key), ex.Message));
                    }
                }

                if (allApplied)
                {
                    appliedItems++;
                }
                else
                {
                    failedItems++;
                }
            }

            result.AppliedItemCount = appliedItems;
            result.Success = failedItems == 0 && refusedItems == 0;
            result.Message = result.Success
                ? string.Format("已成功套用 {0} 項優化並建立還原點（{1}），部分設定需重新開機後生效。", appliedItems, snapshotId)
                : string.Format("已套用 {0} 項優化，另有 {1} 項未能套用，請檢視詳細記錄（還原點：{2}）。", appliedItems, failedItems + refusedItems, snapshotId);
            return result;
        }

        /// <summary>
        /// Checks one action before anything is read or written and fills Target and Value.
        /// Returns the reason for a refusal, or null.
        /// </summary>
        private static string CheckAction(PlannedAction pa)
        {
            FixAction action = pa.Action;
            string type = (action.ActionType ?? string.Empty).Trim();

            if (string.Equals(type, "SetRegistryDword", StringComparison.OrdinalIgnoreCase))
            {
                pa.Target = NormalizeRegistryKeyPath(action.TargetKey);
                // The write list holds no service key, so the service guard the restore applies to
                // such keys is never reached from here.
                if (!IsAllowedRegistryWriteTarget(pa.Target, action.ValueName))
                {
                    return "登錄目標不在本工具受管範圍：" + action.TargetKey + " -> " + action.ValueName;
                }
                if (!string.IsNullOrEmpty(action.ValueKind) && !string.Equals(action.ValueKind, "DWord", StringComparison.OrdinalIgnoreCase))
                {
                    return "僅支援 DWORD 登錄值：" + action.ValueKind;
                }
                if (!int.TryParse((action.DesiredValue ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pa.Value))
                {
                    return "無效的 DWORD 數值：" + action.DesiredValue;
                }
                return null;
            }

            if (string.Equals(type, "DeleteRegistryValue", StringComparison.OrdinalIgnoreCase))
            {
                pa.Target = NormalizeRegistryKeyPath(action.TargetKey);
                if (!IsAllowedStartupRunKey(pa.Target) || string.IsNullOrWhiteSpace(action.ValueName))
                {
                    return "僅允許移除系統開機 Run 機碼下的具名登錄值：" + action.TargetKey + " -> " + action.ValueName;
                }
                return null;
            }

            if (string.Equals(type, "SetServiceStart", StringComparison.OrdinalIgnoreCase))
            {
                pa.Target = (action.TargetKey ?? string.Empty).Trim();
                if (!IsValidServiceName(pa.Target))
                {
                    return "無效的服務名稱：" + action.TargetKey;
                }
                if (!IsValidServiceStartValue(action.DesiredValue, out pa.Value))
                {
                    return "無效的服務啟動類型（僅允許 2/3/4）：" + action.DesiredValue;
                }

                string displayName;
                string imagePath;
                ReadServiceRegistryMetadata(pa.Target, out displayName, out imagePath);
                WhitelistMatchResult guard = TaiwanSafeWhitelist.Check(pa.Target, displayName, imagePath);
                if (guard.IsProtected)
                {
                    return string.Format("安全白名單保護服務（{0}）：{1}", guard.Category, guard.Reason);
                }
                if (IsProtectedSystemOrDriverService(pa.Target, pa.Value))
                {
                    return "系統核心／驅動程式服務不予變更：" + pa.Target;
                }
                return null;
            }

            if (string.Equals(type, "SetPowerAspm", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsValidAspmValue(action.DesiredValue, out pa.Value))
                {
                    return "無效的 PCIe ASPM 設定值（僅允許 0/1/2）：" + action.DesiredValue;
                }
                return null;
            }

            if (string.Equals(type, "QuarantineStartupFile", StringComparison.OrdinalIgnoreCase))
            {
                // Checked before capture because the capture reads the path; the full restore
                // check runs on the record once the quarantine path is known.
                pa.Target = action.TargetKey ?? string.Empty;
                if (!IsAllowedStartupFilePath(pa.Target, null))
                {
                    return "啟動捷徑不在系統啟動資料夾內：" + action.TargetKey;
                }
                return null;
            }

            return "不支援的修復動作類型：" + action.ActionType;
        }

        /// <summary>
        /// Builds the backup record of one checked action through BackupRestoreService.
        /// </summary>
        private BackupActionRecord CaptureAction(PlannedAction pa, string snapshotId, ref int shortcutIndex)
        {
            string type = pa.Action.ActionType.Trim();
            string description = ActionLabel(pa.Action);
            if (string.Equals(type, "SetServiceStart", StringComparison.OrdinalIgnoreCase))
            {
                return _backupSvc.CaptureServiceBackup(pa.Target, description);
            }
            if (string.Equals(type, "SetPowerAspm", StringComparison.OrdinalIgnoreCase))
            {
                return _backupSvc.CaptureAspmBackup(description);
            }
            if (string.Equals(type, "QuarantineStartupFile", StringComparison.OrdinalIgnoreCase))
            {
                return _backupSvc.PrepareStartupShortcutBackup(pa.Target, snapshotId, description, shortcutIndex++);
            }
            return _backupSvc.CaptureRegistryBackup(pa.Target, pa.Action.ValueName, description);
        }

        /// <summary>
        /// Refuses an action whose record the restore would skip or refuse, so that nothing is
        /// changed that its snapshot could not put back. Returns the reason, or null.
        /// </summary>
        private string CheckCapturedRecord(PlannedAction pa)
        {
            BackupActionRecord rec = pa.Record;
            string type = pa.Action.ActionType.Trim();

            if (string.Equals(type, "DeleteRegistryValue", StringComparison.OrdinalIgnoreCase))
            {
                // The restore checks the value name and the saved command against the whitelist
                // and refuses to write a protected entry back, so such an entry is never removed.
                WhitelistMatchResult guard = TaiwanSafeWhitelist.Check(
                    rec.ValueName, rec.OriginalValue, pa.Target + " " + (rec.OriginalValue ?? string.Empty));
                if (guard.IsProtected)
                {
                    return string.Format("安全白名單保護開機項目（{0}）：{1}", guard.Category, guard.Reason);
                }
                return null;
            }

            if (string.Equals(type, "SetServiceStart", StringComparison.OrdinalIgnoreCase))
            {
                // Without the old start type the restore has nothing to write back.
                int originalStart;
                if (!rec.ExistedBefore || !IsValidServiceStartValue(rec.OriginalValue, out originalStart))
                {
                    return "無法讀取服務目前的啟動類型，無法備份：" + pa.Target;
                }
                return null;
            }

            if (string.Equals(type, "SetPowerAspm", StringComparison.OrdinalIgnoreCase))
            {
                int originalAspm;
                if (!rec.ExistedBefore || !IsValidAspmValue(rec.OriginalValue, out originalAspm))
                {
                    return "無法讀取目前的 PCIe ASPM 設定，無法備份";
                }
                return null;
            }

            if (string.Equals(type, "QuarantineStartupFile", StringComparison.OrdinalIgnoreCase))
            {
                if (!rec.ExistedBefore)
                {
                    return "找不到啟動捷徑檔案：" + pa.Target;
                }
                string error;
                if (!BackupRestoreService.ValidateStartupShortcutRestorePaths(rec.QuarantinePath, rec.TargetKey, _backupSvc.BackupDirectory, null, out error))
                {
                    return error;
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// Makes one change and returns the text of its success log line; throws on failure.
        /// </summary>
        private string ApplyAction(PlannedAction pa)
        {
            FixAction action = pa.Action;
            string type = action.ActionType.Trim();

            if (string.Equals(type, "SetRegistryDword", StringComparison.OrdinalIgnoreCase))
            {
                RegistryKey root;
                string subPath;
                if (!BackupRestoreService.TrySplitRegistryPath(pa.Target, out root, out subPath))
                {
                    throw new InvalidOperationException("無效的登錄路徑：" + action.TargetKey);
                }
                using (RegistryKey key = root.CreateSubKey(subPath))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("無法開啟登錄機碼：" + action.TargetKey);
                    }
                    key.SetValue(action.ValueName, pa.Value, RegistryValueKind.DWord);
                }
                return string.Format("已設定登錄值 {0} -> {1} = {2}", pa.Target, action.ValueName, pa.Value);
            }

            if (string.Equals(type, "DeleteRegistryValue", StringComparison.OrdinalIgnoreCase))
            {
                RegistryKey root;
                string subPath;
                if (!BackupRestoreService.TrySplitRegistryPath(pa.Target, out root, out subPath))
                {
                    throw new InvalidOperationException("無效的登錄路徑：" + action.TargetKey);
                }
                using (RegistryKey key = root.OpenSubKey(subPath, true))
                {
                    // A value already gone is the wanted state; the record then says it did not
                    // exist and the restore leaves it absent.
                    if (key == null || key.GetValue(action.ValueName) == null)
                    {
                        return string.Format("開機登錄值已不存在，無需移除：{0} -> {1}", pa.Target, action.ValueName);
                    }
                    key.DeleteValue(action.ValueName, false);
                }
                return string.Format("已移除開機登錄值 {0} -> {1}", pa.Target, action.ValueName);
            }

            if (string.Equals(type, "SetServiceStart", StringComparison.OrdinalIgnoreCase))
            {
                // As in the restore: the service manager first, the service's Start value when that
                // fails. The service keeps running until the next start; only its start type changes.
                if (!NativeMethods.TrySetServiceStartConfig(pa.Target, pa.Value, null))
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + pa.Target, true))
                    {
                        if (key == null)
                        {
                            throw new InvalidOperationException("找不到服務登錄機碼：" + pa.Target);
                        }
                        key.SetValue("Start", pa.Value, RegistryValueKind.DWord);
                    }
                }
                return string.Format("已將服務 {0} 啟動類型設為 {1}", pa.Target, pa.Value);
            }

            if (string.Equals(type, "SetPowerAspm", StringComparison.OrdinalIgnoreCase))
            {
                if (!CommandRunner.SetPcieAspmAcValue(pa.Value))
                {
                    throw new InvalidOperationException("powercfg 設定 PCIe ASPM 失敗");
                }
                return "已將 PCIe ASPM（AC）設為 " + pa.Value.ToString(CultureInfo.InvariantCulture);
            }

            // QuarantineStartupFile: the record already names the quarantine path.
            _backupSvc.ExecuteStartupShortcutQuarantine(pa.Record);
            if (File.Exists(pa.Record.TargetKey) || !File.Exists(pa.Record.QuarantinePath))
            {
                throw new IOException("啟動捷徑未能移至隔離區：" + pa.Record.TargetKey);
            }
            return "已將啟動捷徑移至隔離區：" + pa.Record.TargetKey;
        }

        private static string ItemLabel(OptimizationItem item)
        {
            return !string.IsNullOrWhiteSpace(item.Title) ? item.Title : (item.Id ?? string.Empty);
        }

        private static string ActionLabel(FixAction action)
        {
            return !string.IsNullOrWhiteSpace(action.TargetDescription)
                ? action.TargetDescription
                : (action.ActionType + " " + action.TargetKey + " " + action.ValueName).Trim();
        }

        /// <summary>
        /// 判定優化項目是否需系統管理員權限（與 BackupRestoreService.RecordRequiresAdmin 之還原規則一致）。
        /// </summary>
        public static bool ItemRequiresAdmin(OptimizationItem item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.RequiresAdmin)
            {
                return true;
            }
            if (item.Actions == null)
            {
                return false;
            }

            string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            for (int i = 0; i < item.Actions.Count; i++)
            {
                FixAction action = item.Actions[i];
                if (action == null)
                {
                    continue;
                }
                if (action.RequiresAdmin)
                {
                    return true;
                }

                string type = (action.ActionType ?? string.Empty).Trim();
                if (string.Equals(type, "SetRegistryDword", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "DeleteRegistryValue", StringComparison.OrdinalIgnoreCase))
                {
                    // Only HKCU is the user's own; a blank or other hive counts as system-wide.
                    if (!NormalizeRegistryKeyPath(action.TargetKey).StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (string.Equals(type, "QuarantineStartupFile", StringComparison.OrdinalIgnoreCase))
                {
                    string target = (action.TargetKey ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(target) && !string.IsNullOrWhiteSpace(commonStartup)
                        && SafePathGuard.IsSubPathOf(target, commonStartup))
                    {
                        return true;
                    }
                }
                else
                {
                    // Services, power settings and unknown types are machine-wide.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 將登錄路徑正規化為 HKLM\… 或 HKCU\…（長短根名稱、大小寫、斜線與多餘反斜線一致化）；null 回傳空字串。
        /// </summary>
        public static string NormalizeRegistryKeyPath(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            string path = key.Trim().Replace('/', '\\');
            while (path.IndexOf(@"\\", StringComparison.Ordinal) >= 0)
            {
                path = path.Replace(@"\\", @"\");
            }
            path = path.TrimEnd('\\');

            // Example: hkey_current_user\Software\X and HKCU\Software\X\ both give HKCU\Software\X.
            int slash = path.IndexOf('\\');
            string hive = slash >= 0 ? path.Substring(0, slash) : path;
            string rest = slash >= 0 ? path.Substring(slash) : string.Empty;
            if (string.Equals(hive, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(hive, "HKLM", StringComparison.OrdinalIgnoreCase))
            {
                return "HKLM" + rest;
            }
            if (string.Equals(hive, "HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase))
            {
                return "HKCU" + rest;
            }
            return path;
        }

        /// <summary>
        /// 登錄寫入白名單：僅限優化規則引擎實際寫入之機碼與值名稱組合。
        /// </summary>
        public static bool IsAllowedRegistryWriteTarget(string key, string valueName)
        {
            if (string.IsNullOrWhiteSpace(valueName))
            {
                return false;
            }

            string normalized = NormalizeRegistryKeyPath(key);
            for (int i = 0; i < AllowedRegistryWritePairs.Length; i++)
            {
                if (string.Equals(normalized, AllowedRegistryWritePairs[i][0], StringComparison.OrdinalIgnoreCase)
                    && string.Equals(valueName, AllowedRegistryWritePairs[i][1], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (AmdDisplayClassKeyRegex.IsMatch(normalized))
            {
                for (int i = 0; i < AmdDisplayClassValueNames.Length; i++)
                {
                    if (string.Equals(valueName, AmdDisplayClassValueNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 是否為系統標準開機 Run 機碼（HKCU／HKLM 及 HKLM WOW6432Node）。
        /// </summary>
        public static bool IsAllowedStartupRunKey(string key)
        {
            string normalized = NormalizeRegistryKeyPath(key);
            for (int i = 0; i < AllowedStartupRunKeys.Length; i++)
            {
                if (string.Equals(normalized, AllowedStartupRunKeys[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 是否為啟動資料夾內的檔案（預設為目前使用者與所有使用者的啟動資料夾；測試可傳入替代根目錄）。
        /// </summary>
        public static bool IsAllowedStartupFilePath(string path, IList<string> allowedRootsOverride)
        {
            if (string.IsNullOrWhiteSpace(path) || SafePathGuard.IsExtendedOrUncPath(path))
            {
                return false;
            }

            string full = SafePathGuard.NormalizeFullPath(path);
            if (string.IsNullOrEmpty(full))
            {
                return false;
            }

            string parent;
            try
            {
                parent = Path.GetDirectoryName(full.TrimEnd('\\', '/'));
            }
            catch
            {
                return false;
            }
            if (string.IsNullOrEmpty(parent))
            {
                return false;
            }

            // Only files directly in a Startup folder, as StartupScanner lists them; the folder
            // itself and files in its subfolders are refused.
            IList<string> roots = allowedRootsOverride ?? new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            };
            for (int i = 0; i < roots.Count; i++)
            {
                string root = SafePathGuard.NormalizeFullPath(roots[i]);
                if (!string.IsNullOrEmpty(root)
                    && string.Equals(parent.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 自 HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;[\…] 取出服務名稱；非服務機碼回傳空字串。
        /// </summary>
        public static string TryExtractServiceNameFromRegistryPath(string key)
        {
            string normalized = NormalizeRegistryKeyPath(key);
            if (!normalized.StartsWith(ServicesKeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string rest = normalized.Substring(ServicesKeyPrefix.Length);
            int slash = rest.IndexOf('\\');
            string name = slash >= 0 ? rest.Substring(0, slash) : rest;
            return IsValidServiceName(name) ? name : string.Empty;
        }

        /// <summary>
        /// 讀取服務登錄機碼之顯示名稱與映像路徑（供白名單比對）；任何失敗回傳空字串，不擲出例外。
        /// </summary>
        public static void ReadServiceRegistryMetadata(string service, out string displayName, out string imagePath)
        {
            displayName = string.Empty;
            imagePath = string.Empty;
            if (!IsValidServiceName(service))
            {
                return;
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.Trim(), false))
                {
                    if (key == null)
                    {
                        return;
                    }
                    displayName = Convert.ToString(key.GetValue("DisplayName"), CultureInfo.InvariantCulture) ?? string.Empty;
                    imagePath = Convert.ToString(key.GetValue("ImagePath"), CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            catch
            {
                displayName = string.Empty;
                imagePath = string.Empty;
            }
        }

        /// <summary>
        /// 服務名稱檢查：允許空白與括號（如 Intel(R) SUR QC SAM），禁止路徑分隔字元與控制字元，長度上限 256。
        /// </summary>
        public static bool IsValidServiceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256)
            {
                return false;
            }

            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (ch == '\\' || ch == '/' || char.IsControl(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 服務啟動類型僅允許 2（自動）、3（手動）、4（停用）。
        /// </summary>
        public static bool IsValidServiceStartValue(string value, out int start)
        {
            if (int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out start)
                && start >= 2 && start <= 4)
            {
                return true;
            }
            start = 0;
            return false;
        }

        /// <summary>
        /// 是否為不可變更之系統核心服務或驅動程式：驅動程式類型、開機／系統啟動（0/1）之項目，
        /// 以及開機必需之核心服務改為手動或停用。
        /// </summary>
        public static bool IsProtectedSystemOrDriverService(string name, int newStart)
        {
            if (!IsValidServiceName(name))
            {
                return true;
            }

            string serviceName = name.Trim();
            if (CriticalServices.Contains(serviceName) && newStart != 2)
            {
                return true;
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // Type bits 0x1, 0x2, 0x4 and 0x8 are kernel, file system, adapter and
                    // recognizer drivers; Start 0 and 1 load with the kernel.
                    object type = key.GetValue("Type");
                    if (type is int && (((int)type) & 0x0F) != 0)
                    {
                        return true;
                    }
                    object start = key.GetValue("Start");
                    if (start is int && ((int)start == 0 || (int)start == 1))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // An unreadable service key is not a change anyone can make safely.
                return true;
            }

            return false;
        }

        /// <summary>
        /// PCIe ASPM 設定值僅允許 0（關閉）、1（中度省電）、2（最大省電）。
        /// </summary>
        public static bool IsValidAspmValue(string value, out int aspm)
        {
            if (int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out aspm)
                && aspm >= 0 && aspm <= 2)
            {
                return true;
            }
            aspm = 0;
            return false;
        }
    }
}
