/*
 * Records system state before repairs and puts it back later, keeping every record as JSON under
 * one backup directory. Capture methods build BackupActionRecord entries for registry values,
 * service start types, the PCIe ASPM AC setting and startup shortcuts. CreateAndSaveSnapshotWithId
 * writes these as a restore point and folds any new keys into baseline.json, which keeps the
 * oldest captured value for each key. Shortcut records are made by PrepareStartupShortcutBackup
 * and then moved by ExecuteStartupShortcutQuarantine, using the same snapshot id as the restore
 * point. RestoreSnapshotScoped replays a file's records newest first, filtering each by
 * RecordRequiresAdmin and running it through path, whitelist and value checks before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// 系統狀態備份與安全還原核心服務。
    /// 負責在應用程式資料目錄下的 backups 目錄中管理基準點、修復歷史快照、登錄快照備份與還原。
    /// </summary>
    public class BackupRestoreService
    {
        /// <summary>
        /// Root for every file this class writes: restore point JSON, baseline.json, renamed
        /// corrupt baselines and the quarantine subfolder. It is set once in the constructor and is
        /// the boundary for all sub-path checks.
        /// </summary>
        private readonly string _backupDir;
        /// <summary>單元測試注入用：略過依登入用戶解析的啟動允許根目錄（供啟動捷徑還原驗證）。</summary>
        private readonly IList<string> _allowedStartupRootsOverride;

        /// <summary>
        /// Uses the default backups folder and no startup-root override, so shortcut restore checks
        /// pass null to FixExecutorService.IsAllowedStartupFilePath.
        /// </summary>
        public BackupRestoreService()
            : this(GetDefaultBackupDir(), null)
        {
        }

        public BackupRestoreService(string backupDir)
            : this(backupDir, null)
        {
        }

        public BackupRestoreService(string backupDir, IList<string> allowedStartupRootsOverride)
        {
            // A null, empty or whitespace-only directory falls back to the default backups folder,
            // so _backupDir is never blank.
            _backupDir = string.IsNullOrWhiteSpace(backupDir) ? GetDefaultBackupDir() : backupDir;
            _allowedStartupRootsOverride = allowedStartupRootsOverride;
        }

        public string BackupDirectory { get { return _backupDir; } }

        /// <summary>
        /// Combines the application data root from ElevationService with "backups". Both the
        /// parameterless constructor and the blank-directory fallback end up here.
        /// </summary>
        public static string GetDefaultBackupDir()
        {
            return Path.Combine(ElevationService.GetAppDataRoot(), "backups");
        }

        /// <summary>
        /// The baseline has a fixed name in the backup directory. Because it ends in .json,
        /// ListSnapshots returns it alongside the timestamped restore points.
        /// </summary>
        public string GetBaselineFilePath()
        {
            return Path.Combine(_backupDir, "baseline.json");
        }

        /// <summary>
        /// Allows only ASCII letters, digits, underscore and hyphen, 1 to 80 characters, so an id
        /// can never carry a dot, slash, colon or drive letter into a file or folder name. A
        /// generated id is "snap_" plus a 15-character stamp, "_" and 6 hex characters: 27
        /// characters, which matches.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ValidSnapshotIdRegex =
            new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_-]{1,80}$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Throws ArgumentException for a null, whitespace or non-matching id. Quarantine folder
        /// names and caller-supplied restore point ids both pass through here before any path is
        /// built.
        /// </summary>
        private static void ValidateSnapshotId(string snapshotId)
        {
            if (string.IsNullOrWhiteSpace(snapshotId) || !ValidSnapshotIdRegex.IsMatch(snapshotId))
            {
                throw new ArgumentException("無效的還原點識別碼（僅允許英數字、底線與連字號，長度 1～80）：" + (snapshotId ?? string.Empty), "snapshotId");
            }
        }

        /// <summary>
        /// 啟動資料夾捷徑隔離目錄：位於備份目錄下的 quarantine\snapshotId，並檢查路徑合法性。
        /// </summary>
        public string GetQuarantineDir(string snapshotId)
        {
            // The id is validated first, so the combined path is built only from characters the
            // pattern allows.
            ValidateSnapshotId(snapshotId);
            string quarantineRoot = Path.Combine(_backupDir, "quarantine");
            string combined = Path.Combine(quarantineRoot, snapshotId);
            // 先以不追蹤最終節點的方式依規範化字串做邊界判斷（combined 在此時可能尚未建立目錄，但仍須拒絕盤符／UNC 等非子路徑形態）。
            string baseNorm = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(quarantineRoot).TrimEnd('\\');
            string combinedNorm = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(combined).TrimEnd('\\');
            // Throws UnauthorizedAccessException when either normalized path is empty, when the id
            // resolves to the quarantine root itself, or when the combined path is not under that
            // root.
            if (string.IsNullOrEmpty(baseNorm)
                || string.IsNullOrEmpty(combinedNorm)
                || string.Equals(combinedNorm, baseNorm, StringComparison.OrdinalIgnoreCase)
                || !PelviMex.Core.Safety.SafePathGuard.IsSubPathOf(combined, quarantineRoot))
            {
                throw new UnauthorizedAccessException("安全攔截：隔離目錄超出允許的備份範圍。");
            }
            // The folder is not created here; ExecuteStartupShortcutQuarantine creates it when the
            // first file is moved in.
            return combined;
        }

        /// <summary>
        /// 產生一個新的還原點快照，並將其序列化為 JSON。
        /// </summary>
        public BackupSnapshot CreateAndSaveSnapshot(string summary, List<BackupActionRecord> records)
        {
            // This clock read supplies only the id stamp. CreateAndSaveSnapshotWithId reads the
            // clock again for the record timestamps, so the two can differ by a second at a
            // boundary.
            DateTime now = DateTime.Now;
            string stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // Six hex characters from a new Guid keep two restore points created within the same
            // second from sharing a file name.
            string snapshotId = "snap_" + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            return CreateAndSaveSnapshotWithId(snapshotId, summary, records);
        }

        /// <summary>
        /// 使用指定的快照識別碼建立還原點（確保啟動資料夾隔離目錄與還原點檔名對齊）。
        /// </summary>
        public BackupSnapshot CreateAndSaveSnapshotWithId(string snapshotId, string summary, List<BackupActionRecord> records)
        {
            // The backup directory is created on demand, so the first restore point can be written
            // even when no backups folder exists yet.
            if (!Directory.Exists(_backupDir))
            {
                Directory.CreateDirectory(_backupDir);
            }

            DateTime now = DateTime.Now;
            // A blank id gets a generated one in the same format as CreateAndSaveSnapshot. A
            // supplied id must pass the pattern because it becomes the file name and should match
            // the quarantine folder already used for its shortcuts.
            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                string stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                snapshotId = "snap_" + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            }
            else
            {
                ValidateSnapshotId(snapshotId);
            }

            string fileName = snapshotId + ".json";
            string filePath = Path.Combine(_backupDir, fileName);
            if (!PelviMex.Core.Safety.SafePathGuard.IsSubPathOf(filePath, _backupDir))
            {
                throw new UnauthorizedAccessException("安全攔截：還原點檔案超出備份目錄範圍。");
            }

            // CreatedAtUtc uses the fixed-width yyyy-MM-ddTHH:mm:ssZ form because ListSnapshots
            // orders by comparing this string ordinally. A null summary gets a default text, and a
            // null record list becomes empty, so later Count checks never see null.
            var snapshot = new BackupSnapshot
            {
                SnapshotId = snapshotId,
                IsBaseline = false,
                CreatedAtLocal = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                CreatedAtUtc = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Summary = summary ?? "系統優化還原點",
                MachineName = Environment.MachineName,
                FilePath = filePath,
                Records = records ?? new List<BackupActionRecord>()
            };

            string baselinePath = GetBaselineFilePath();
            // The baseline is loaded first to decide between creating it and merging into it; a
            // read that throws is treated the same as a missing file.
            bool hasBaselineFile = File.Exists(baselinePath);
            BackupSnapshot existingBaseline = null;
            if (hasBaselineFile)
            {
                try
                {
                    existingBaseline = JsonHelper.ReadJsonFile<BackupSnapshot>(baselinePath);
                }
                catch
                {
                    existingBaseline = null;
                }
            }

            // Runs when the baseline is absent or unreadable, even if this snapshot has no
            // records, so a baseline exists after the first call.
            if (!hasBaselineFile || existingBaseline == null)
            {
                // 初次建立基準點，或既有 baseline 檔已毀損／無法反序列化（損毀時改名保留證據後重建）
                if (hasBaselineFile)
                {
                    try
                    {
                        // The unreadable file is renamed only when neither it nor any parent is a
                        // reparse point and the new name is free. The .bak extension keeps it out
                        // of ListSnapshots, and the tick count keeps repeated renames distinct.
                        // Any failure is swallowed, and the atomic write below replaces the file
                        // in place.
                        if (!PelviMex.Core.Safety.SafePathGuard.IsReparsePoint(baselinePath)
                            && !PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(baselinePath))
                        {
                            string corruptBak = Path.Combine(_backupDir, "baseline.corrupt_" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".bak");
                            if (PelviMex.Core.Safety.SafePathGuard.IsSubPathOf(corruptBak, _backupDir) && !File.Exists(corruptBak))
                            {
                                File.Move(baselinePath, corruptBak);
                            }
                        }
                    }
                    catch
                    {
                        // 若無法搬移損毀檔，後續寫回時會原子覆寫
                    }
                }

                // A new baseline takes this snapshot's timestamps and a new list holding the same
                // records, so the first restore point's captured values become the permanent
                // pre-change state.
                BackupSnapshot baselineSnapshot = new BackupSnapshot
                {
                    SnapshotId = "baseline",
                    IsBaseline = true,
                    CreatedAtLocal = snapshot.CreatedAtLocal,
                    CreatedAtUtc = snapshot.CreatedAtUtc,
                    Summary = "首次執行前系統初始基準點（永久保留）",
                    MachineName = snapshot.MachineName,
                    FilePath = baselinePath,
                    Records = new List<BackupActionRecord>(snapshot.Records)
                };
                JsonHelper.WriteJsonFileAtomic(baselinePath, baselineSnapshot);
            }
            else if (snapshot.Records.Count > 0)
            {
                // 後續修復：將本次有修改／備份的登錄、服務路徑合併進 baseline，確保完全還原看板一鍵清空
                if (existingBaseline.Records == null)
                {
                    existingBaseline.Records = new List<BackupActionRecord>();
                }

                // Indexes existing baseline records by BuildBaselineRecordKey, ignoring case. When
                // the baseline already holds duplicate keys, the first one becomes the match
                // target, and blank keys are not indexed.
                var existingKeys = new Dictionary<string, BackupActionRecord>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < existingBaseline.Records.Count; i++)
                {
                    var er = existingBaseline.Records[i];
                    string ek = BuildBaselineRecordKey(er);
                    if (!string.IsNullOrEmpty(ek) && !existingKeys.ContainsKey(ek))
                    {
                        existingKeys[ek] = er;
                    }
                }

                // Only keys the baseline has never seen are appended, so the baseline keeps the
                // oldest captured value. Example: a value captured as 1 and set to 5, then
                // captured as 5 in a later run, stays 1 in the baseline. Adding each key to
                // existingKeys also stops a duplicate within the same snapshot from being appended
                // twice.
                bool baselineChanged = false;
                for (int i = 0; i < snapshot.Records.Count; i++)
                {
                    var rec = snapshot.Records[i];
                    if (rec == null)
                    {
                        continue;
                    }
                    string key = BuildBaselineRecordKey(rec);
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    BackupActionRecord existrec;
                    if (!existingKeys.TryGetValue(key, out existrec))
                    {
                        existingKeys[key] = rec;
                        existingBaseline.Records.Add(rec);
                        baselineChanged = true;
                    }
                    else if (string.Equals(rec.ActionType, "StartupShortcut", StringComparison.OrdinalIgnoreCase)
                             && !string.IsNullOrWhiteSpace(rec.QuarantinePath))
                    {
                        // For a shortcut already in the baseline, the quarantine path is replaced
                        // when it is empty, when its file is missing, or when the existence check
                        // throws, so the baseline points at a quarantined copy that is present. A
                        // path whose file still exists is left unchanged.
                        string existingQuarantine = existrec != null ? (existrec.QuarantinePath ?? string.Empty).Trim() : string.Empty;
                        bool needsUpgrade = false;
                        if (string.IsNullOrEmpty(existingQuarantine))
                        {
                            needsUpgrade = true;
                        }
                        else
                        {
                            try
                            {
                                needsUpgrade = !File.Exists(existingQuarantine);
                            }
                            catch
                            {
                                needsUpgrade = true;
                            }
                        }

                        if (needsUpgrade && existrec != null)
                        {
                            existrec.QuarantinePath = rec.QuarantinePath;
                            baselineChanged = true;
                        }
                    }
                }

                // The baseline is rewritten only when a record was added or a quarantine path
                // changed. It is written before the restore point file, so if that write throws,
                // the restore point is not saved.
                if (baselineChanged)
                {
                    existingBaseline.FilePath = baselinePath;
                    JsonHelper.WriteJsonFileAtomic(baselinePath, existingBaseline);
                }
            }

            JsonHelper.WriteJsonFileAtomic(filePath, snapshot);

            return snapshot;
        }

        /// <summary>
        /// Builds ActionType|TargetKey|ValueName from trimmed fields, with null fields as empty
        /// text, for example ServiceConfig|&lt;service name&gt;|Start. Only registry targets go
        /// through FixExecutorService.NormalizeRegistryKeyPath, so their keys compare on the
        /// normalized path. A null record yields an empty key, which callers skip.
        /// </summary>
        private static string BuildBaselineRecordKey(BackupActionRecord rec)
        {
            if (rec == null)
            {
                return string.Empty;
            }
            string actionType = (rec.ActionType ?? string.Empty).Trim();
            string target = (rec.TargetKey ?? string.Empty).Trim();
            if (string.Equals(actionType, "RegistryValue", StringComparison.OrdinalIgnoreCase))
            {
                target = FixExecutorService.NormalizeRegistryKeyPath(target);
            }
            string valueName = (rec.ValueName ?? string.Empty).Trim();
            return actionType + "|" + target + "|" + valueName;
        }

        /// <summary>
        /// 列出備份目錄下所有的歷史還原點快照（按時間降冪排序）。
        /// </summary>
        public List<BackupSnapshot> ListSnapshots()
        {
            var list = new List<BackupSnapshot>();
            if (!Directory.Exists(_backupDir))
            {
                return list;
            }

            // Every .json file is tried, baseline.json included. Files that throw or deserialize
            // to null are skipped silently, and each loaded snapshot's FilePath is overwritten
            // with the place it was actually found.
            string[] files = Directory.GetFiles(_backupDir, "*.json");
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    var snap = JsonHelper.ReadJsonFile<BackupSnapshot>(files[i]);
                    if (snap != null)
                    {
                        snap.FilePath = files[i];
                        list.Add(snap);
                    }
                }
                catch { }
            }

            // Sorts newest first by comparing b to a on CreatedAtUtc. The fixed-width UTC format
            // makes ordinal string order match time order, and a snapshot with a null CreatedAtUtc
            // sorts to the end.
            list.Sort((a, b) => string.Compare(b.CreatedAtUtc, a.CreatedAtUtc, StringComparison.Ordinal));
            return list;
        }

        /// <summary>
        /// 擷取特定路徑與名稱下之登錄值狀態（在執行寫入修復前呼叫）。
        /// </summary>
        public BackupActionRecord CaptureRegistryBackup(string fullKeyPath, string valueName, string description)
        {
            // Capture starts from a record with no value data; the fields filled in below decide
            // how RestoreRegistryRecord puts the value back.
            var rec = new BackupActionRecord
            {
                ActionType = "RegistryValue",
                TargetKey = fullKeyPath,
                ValueName = valueName,
                Description = description ?? string.Empty
            };

            RegistryKey root;
            string subPath;
            // A path without a recognised HKLM or HKCU root is returned without reading the
            // registry and without setting ExistedBefore or the original value.
            if (!TrySplitRegistryPath(fullKeyPath, out root, out subPath))
            {
                return rec;
            }

            using (RegistryKey key = root.OpenSubKey(subPath, false))
            {
                // A missing key and a missing value both mark the value as absent, which makes a
                // later restore delete whatever value a repair created.
                if (key == null)
                {
                    rec.ExistedBefore = false;
                    return rec;
                }

                // DoNotExpandEnvironmentNames keeps the raw %VAR% text of an ExpandString value,
                // so a restore writes back the unexpanded form rather than paths from the
                // capturing session.
                object val = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (val == null)
                {
                    rec.ExistedBefore = false;
                    return rec;
                }

                rec.ExistedBefore = true;
                // The kind is read separately because the value object alone does not tell String
                // from ExpandString, and the encoding depends on the kind.
                RegistryValueKind kind = key.GetValueKind(valueName);
                string encodedKind;
                string encodedValue;
                EncodeRegistryValueForBackup(val, kind, out encodedKind, out encodedValue);
                rec.OriginalValueKind = encodedKind;
                rec.OriginalValue = encodedValue;
            }

            return rec;
        }

        /// <summary>
        /// 將 RegistryValueKind 對應之值編碼為快照字串（DWord／QWord／ExpandString／Binary／MultiString／String 等）。
        /// </summary>
        public static void EncodeRegistryValueForBackup(object val, RegistryValueKind kind, out string encodedKind, out string encodedValue)
        {
            // The kind's enum name becomes the stored kind, which DecodeRegistryValueForRestore
            // must recognise later. A null value is stored as empty text.
            encodedKind = kind.ToString();
            if (val == null)
            {
                encodedValue = string.Empty;
                return;
            }

            // Binary data becomes Base64, so the bytes 1, 2, 3 become AQID. A value that is not a
            // byte array is stored as empty text.
            if (kind == RegistryValueKind.Binary)
            {
                byte[] bytes = val as byte[];
                encodedKind = "Binary";
                encodedValue = bytes != null ? Convert.ToBase64String(bytes) : string.Empty;
                return;
            }

            if (kind == RegistryValueKind.MultiString)
            {
                string[] arr = val as string[];
                encodedKind = "MultiString";
                if (arr == null)
                {
                    encodedValue = "[]";
                    return;
                }

                // Null entries become empty strings in a copy, so the stored JSON array never
                // contains null and the array read from the registry is left as it was.
                string[] copy = new string[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    copy[i] = arr[i] ?? string.Empty;
                }

                encodedValue = JsonHelper.Serialize(copy);
                return;
            }

            // All other kinds, including DWord, QWord, String and ExpandString, become
            // invariant-culture text. A DWord of -1 is stored as "-1" and parses back the same way
            // on any locale.
            encodedValue = Convert.ToString(val, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// 依快照編碼解碼還原登錄值物件；回傳接受 RegistryKey.SetValue 之 object。
        /// </summary>
        public static object DecodeRegistryValueForRestore(string valueKind, string originalValue, out RegistryValueKind kind)
        {
            // Kind names match case-insensitively. DWord and QWord text is parsed with the
            // invariant culture, so null or non-numeric text throws here, and the restore loop
            // records that item as a failure.
            if (string.Equals(valueKind, "DWord", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.DWord;
                return int.Parse(originalValue, CultureInfo.InvariantCulture);
            }

            if (string.Equals(valueKind, "QWord", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.QWord;
                return long.Parse(originalValue, CultureInfo.InvariantCulture);
            }

            if (string.Equals(valueKind, "ExpandString", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.ExpandString;
                return originalValue ?? string.Empty;
            }

            // Binary decodes Base64, and empty text gives an empty array. Malformed Base64 throws
            // FormatException.
            if (string.Equals(valueKind, "Binary", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.Binary;
                if (!string.IsNullOrEmpty(originalValue))
                {
                    return Convert.FromBase64String(originalValue);
                }

                return new byte[0];
            }

            // Empty text restores an empty MultiString. Text starting with '[' after leading
            // whitespace is read as a JSON array, with nulls turned into empty strings. Anything
            // else, or JSON that fails to parse, is split on CRLF or LF, so "a\nb" gives the two
            // strings a and b.
            if (string.Equals(valueKind, "MultiString", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.MultiString;
                if (string.IsNullOrEmpty(originalValue))
                {
                    return new string[0];
                }

                string trimmed = originalValue.TrimStart();
                if (trimmed.StartsWith("[", StringComparison.Ordinal))
                {
                    string[] parsed = null;
                    try
                    {
                        parsed = JsonHelper.Deserialize<string[]>(originalValue);
                    }
                    catch
                    {
                        parsed = null;
                    }

                    if (parsed != null)
                    {
                        for (int i = 0; i < parsed.Length; i++)
                        {
                            if (parsed[i] == null)
                            {
                                parsed[i] = string.Empty;
                            }
                        }

                        return parsed;
                    }
                }

                // 向下相容：舊版快照曾以換行字串儲存多重字串
                return originalValue.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }

            if (string.Equals(valueKind, "String", StringComparison.OrdinalIgnoreCase))
            {
                kind = RegistryValueKind.String;
                return originalValue ?? string.Empty;
            }

            // Any other stored kind, including None, Unknown or a null kind, cannot be written
            // back. It throws, and the restore loop counts this as one failed item.
            throw new NotSupportedException("不支援或損毀的登錄值類型：" + (valueKind ?? string.Empty));
        }

        /// <summary>
        /// 擷取特定 Windows 服務之啟動類型狀態（在檢視時可呼叫）。
        /// </summary>
        public BackupActionRecord CaptureServiceBackup(string serviceName, string description)
        {
            // The record is keyed by service name, with ValueName fixed to Start to match the
            // registry value read below.
            var rec = new BackupActionRecord
            {
                ActionType = "ServiceConfig",
                TargetKey = serviceName,
                ValueName = "Start",
                Description = description ?? string.Empty
            };

            // Reads Start straight from the service's key under HKLM. A missing key or value
            // leaves ExistedBefore unset, which later makes RestoreServiceRecord skip the record.
            string keyPath = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false))
            {
                if (key != null)
                {
                    object val = key.GetValue("Start");
                    if (val != null)
                    {
                        rec.ExistedBefore = true;
                        rec.OriginalValueKind = "DWord";
                        // Start is stored as decimal text: 2 for automatic, 3 for manual, 4 for
                        // disabled.
                        rec.OriginalValue = Convert.ToInt32(val, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    }

                    // DelayedAutostart exists in both the registry and the SCM ConfigInfo structure.
                    // Persisting the exact pre-change value prevents restores from turning delayed services
                    // into ordinary automatic services.
                    object delayedAutostart = key.GetValue("DelayedAutostart");
                    if (delayedAutostart != null)
                    {
                        rec.OriginalDelayedAutostart = Convert.ToInt32(delayedAutostart, CultureInfo.InvariantCulture);
                    }
                }
            }

            // 進一步查詢 SCM 目前執行狀態（供還原時判定是否需要重啟）
            try
            {
                // Running and StartPending both count as running. If the controller cannot query
                // the service, the exception is swallowed and OriginalServiceRunning is left
                // unset, which ShouldRestartRestoredService treats as do not start.
                using (var sc = new ServiceController(serviceName))
                {
                    ServiceControllerStatus st = sc.Status;
                    rec.OriginalServiceRunning =
                        (st == ServiceControllerStatus.Running || st == ServiceControllerStatus.StartPending);
                }
            }
            catch
            {
            }
            return rec;
        }

        /// <summary>
        /// 判定還原後是否應立即重新啟動服務（僅當備份時服務正在運行，且啟動類型為自動或手動時；停用則不啟動）。
        /// </summary>
        public static bool ShouldRestartRestoredService(BackupActionRecord rec, int originalStart)
        {
            if (rec == null)
            {
                return false;
            }

            // Example: a record with OriginalServiceRunning true and originalStart 2 or 3 returns
            // true. The same record with originalStart 4, or with the running flag absent, returns
            // false.
            if (originalStart != 2 && originalStart != 3)
            {
                return false;
            }

            if (rec.OriginalServiceRunning.HasValue)
            {
                return rec.OriginalServiceRunning.Value;
            }

            // 舊版備份檔無該欄位時保守不主動啟動，留待使用者手動啟用服務
            return false;
        }

        /// <summary>
        /// 擷取系統交流電（AC）省電模式下 PCI Express 連結狀態省電 (ASPM) 目前設定。
        /// </summary>
        public BackupActionRecord CaptureAspmBackup(string description)
        {
            // The target and value name are fixed labels for the current scheme's PCIe ASPM AC
            // setting; only the value from CommandRunner.QueryPcieAspmAcValue varies.
            var rec = new BackupActionRecord
            {
                ActionType = "PowerAspm",
                TargetKey = "SCHEME_CURRENT\\SUB_PCIEXPRESS\\ASPM",
                ValueName = "AC",
                Description = description ?? string.Empty
            };

            int? currentVal = CommandRunner.QueryPcieAspmAcValue();
            // When the query returns null, ExistedBefore is not set to true and no value is
            // stored, so RestoreAspmRecord later skips the record.
            if (currentVal.HasValue)
            {
                rec.ExistedBefore = true;
                rec.OriginalValueKind = "DWord";
                rec.OriginalValue = currentVal.Value.ToString(CultureInfo.InvariantCulture);
            }

            return rec;
        }

        /// <summary>
        /// 準備將啟動項捷徑檔隔離前，先為其建立目標隔離路徑並記錄至 BackupActionRecord。
        /// </summary>
        public BackupActionRecord PrepareStartupShortcutBackup(string originalFilePath, string snapshotId, string description)
        {
            // Delegates with index 0; the random part of the prefix still differs between calls.
            return PrepareStartupShortcutBackup(originalFilePath, snapshotId, description, 0);
        }

        /// <summary>
        /// 啟動資料夾隔離儲存（傳入遞增索引，配合隨機字首消除隔離檔名碰撞）。
        /// </summary>
        public BackupActionRecord PrepareStartupShortcutBackup(string originalFilePath, string snapshotId, string description, int index)
        {
            // ExistedBefore records whether the shortcut was present when prepared. ValueName is
            // its bare file name and names the quarantined copy.
            var rec = new BackupActionRecord
            {
                ActionType = "StartupShortcut",
                TargetKey = originalFilePath,
                ValueName = Path.GetFileName(originalFilePath),
                ExistedBefore = File.Exists(originalFilePath),
                Description = description ?? string.Empty
            };

            // GetQuarantineDir throws on a bad snapshot id before any name is built.
            string quarantineFolder = GetQuarantineDir(snapshotId);
            // The prefix is a two-digit index, an underscore, six hex characters from a new Guid,
            // and another underscore. Index 3 with App.lnk gives 03_ plus six hex characters plus
            // _App.lnk; an index of 100 or more simply widens the number.
            string uniquePrefix = string.Format("{0:D2}_{1}_", index, Guid.NewGuid().ToString("N").Substring(0, 6));
            rec.QuarantinePath = Path.Combine(quarantineFolder, uniquePrefix + rec.ValueName);
            return rec;
        }

        /// <summary>
        /// 執行啟動項捷徑檔隔離移動。
        /// </summary>
        public void ExecuteStartupShortcutQuarantine(BackupActionRecord rec)
        {
            // Returns without acting when the record or either path is missing, or when the source
            // file is gone, so a second call does not move anything.
            if (rec == null || string.IsNullOrEmpty(rec.TargetKey) || string.IsNullOrEmpty(rec.QuarantinePath))
            {
                return;
            }

            if (!File.Exists(rec.TargetKey))
            {
                return;
            }

            string targetDir = Path.GetDirectoryName(rec.QuarantinePath);
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // An existing file at the quarantine path is deleted first because File.Move does not
            // overwrite a destination.
            if (File.Exists(rec.QuarantinePath))
            {
                File.Delete(rec.QuarantinePath);
            }

            // The move takes the shortcut out of its startup folder; the record saved in the
            // restore point is what lets RestoreStartupShortcutRecord move it back.
            File.Move(rec.TargetKey, rec.QuarantinePath);
        }

        /// <summary>
        /// 指定修復紀錄是否需以管理員權限執行（預設依執行用戶之設定檔與啟動捷徑路徑推斷；共用電腦請改用指定基底路徑重載）。
        /// </summary>
        public static bool RecordRequiresAdmin(BackupActionRecord rec)
        {
            // Uses the running process's profile and the all-users Startup folder, so the answer
            // follows whichever account runs this code.
            string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string commonStartupPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            return RecordRequiresAdmin(rec, userProfilePath, commonStartupPath);
        }

        /// <summary>
        /// 依指定用戶基底路徑判定所需權限。
        /// </summary>
        public static bool RecordRequiresAdmin(BackupActionRecord rec, string userProfilePath, string commonStartupPath)
        {
            if (rec == null)
            {
                return false;
            }

            // Service start types and the ASPM power setting are machine-wide and always need
            // administrator rights.
            if (string.Equals(rec.ActionType, "ServiceConfig", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rec.ActionType, "PowerAspm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(rec.ActionType, "RegistryValue", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(rec.TargetKey))
                {
                    return true;
                }

                // Only the text before the first backslash decides. HKCU\Software\X gives HKCU and
                // is user-level; HKLM\SOFTWARE\X gives HKLM and needs administrator rights. A path
                // with no backslash uses the whole string, and a blank target counts as
                // administrator-level.
                string rawTarget = rec.TargetKey.Trim();
                int slashIndex = rawTarget.IndexOf('\\');
                string rootPrefix = slashIndex > 0 ? rawTarget.Substring(0, slashIndex).ToUpperInvariant() : rawTarget.ToUpperInvariant();
                if (rootPrefix == "HKCU" || rootPrefix == "HKEY_CURRENT_USER")
                {
                    return false;
                }

                return true;
            }

            if (string.Equals(rec.ActionType, "StartupShortcut", StringComparison.OrdinalIgnoreCase))
            {
                // A blank target counts as user-level. A target under the all-users Startup folder
                // needs administrator rights, and every other path is treated as user-level.
                string target = (rec.TargetKey ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(target))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(commonStartupPath) && PelviMex.Core.Safety.SafePathGuard.IsSubPathOf(target, commonStartupPath))
                {
                    return true;
                }

                return false;
            }

            // 未知類型盡量偏向要求管理員，避免靜默略過系統層變更
            return true;
        }

        /// <summary>
        /// 指定還原點快照是否包含需系統管理員權限才能安全還原的變更。
        /// </summary>
        public static bool SnapshotRequiresAdmin(BackupSnapshot snapshot)
        {
            // A null record counts as user-level in RecordRequiresAdmin, so it never makes this
            // return true; one administrator-level record is enough. A snapshot can make both this
            // and SnapshotHasUserRecords return true.
            if (snapshot == null || snapshot.Records == null)
            {
                return false;
            }

            for (int i = 0; i < snapshot.Records.Count; i++)
            {
                if (RecordRequiresAdmin(snapshot.Records[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 指定還原點快照是否包含登入用戶層級（一般標準用戶即可還原）之變更。
        /// </summary>
        public static bool SnapshotHasUserRecords(BackupSnapshot snapshot)
        {
            // Null records are skipped explicitly here, so a snapshot holding only nulls reports
            // no user-level changes.
            if (snapshot == null || snapshot.Records == null)
            {
                return false;
            }

            for (int i = 0; i < snapshot.Records.Count; i++)
            {
                if (snapshot.Records[i] != null && !RecordRequiresAdmin(snapshot.Records[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 根據指定的還原點快照檔案執行逐項還原。
        /// </summary>
        public RestoreExecutionResult RestoreFromSnapshotFile(string snapshotFilePath)
        {
            // Includes both scopes, so administrator-level records are attempted whatever rights
            // the process has, and any that throw are counted as errors.
            return RestoreSnapshotScoped(snapshotFilePath, true, true);
        }

        /// <summary>
        /// 依權限分范圍還原還原點快照變更（可選擇分批清理登入用戶層級與系統管理員層級之變更）。
        /// </summary>
        public RestoreExecutionResult RestoreSnapshotScoped(string snapshotFilePath, bool includeUserScoped, bool includeSystemScoped)
        {
            var result = new RestoreExecutionResult();
            // A blank path or missing file returns Success false before anything is read or
            // written.
            if (string.IsNullOrWhiteSpace(snapshotFilePath) || !File.Exists(snapshotFilePath))
            {
                result.Success = false;
                result.Message = "找不到指定的備份還原點檔案。";
                return result;
            }

            BackupSnapshot snapshot;
            try
            {
                snapshot = JsonHelper.ReadJsonFile<BackupSnapshot>(snapshotFilePath);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "讀取備份檔案失敗：" + ex.Message;
                return result;
            }

            // A snapshot with no records is reported as a successful restore of nothing.
            if (snapshot == null || snapshot.Records == null || snapshot.Records.Count == 0)
            {
                result.Success = true;
                result.Message = "此還原點未包含系統變更紀錄。";
                return result;
            }

            int successCount = 0;
            int errorCount = 0;

            // 反向執行：確保先進後出，還原順序正確
            for (int i = snapshot.Records.Count - 1; i >= 0; i--)
            {
                // Records run newest first, so when one target was captured twice, the oldest
                // captured value is written last. Example: a value captured as 1, then captured
                // again as 5 further down the list, is set to 5 and then to 1.
                var rec = snapshot.Records[i];
                if (rec == null)
                {
                    continue;
                }

                // Scope is decided with the current process's paths. Passing false for a scope
                // skips those records silently, so a user-level pass and an administrator-level
                // pass run separately cover each record once.
                bool recRequiresAdmin = RecordRequiresAdmin(rec);
                if (recRequiresAdmin && !includeSystemScoped)
                {
                    continue;
                }
                if (!recRequiresAdmin && !includeUserScoped)
                {
                    continue;
                }

                // Each record is restored inside its own try, so one failure is logged with its
                // target and type and the remaining records still run.
                try
                {
                    // An ActionType matching none of the four branches is neither counted nor
                    // logged.
                    if (string.Equals(rec.ActionType, "RegistryValue", StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreRegistryRecord(rec);
                        successCount++;
                        result.Logs.Add("[已還原登錄值] " + rec.TargetKey + " -> " + rec.ValueName);
                    }
                    else if (string.Equals(rec.ActionType, "StartupShortcut", StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreStartupShortcutRecord(rec);
                        successCount++;
                        result.Logs.Add("[已還原啟動捷徑] " + rec.TargetKey);
                    }
                    else if (string.Equals(rec.ActionType, "ServiceConfig", StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreServiceRecord(rec);
                        successCount++;
                        result.Logs.Add("[已還原服務設定] " + rec.TargetKey);
                    }
                    else if (string.Equals(rec.ActionType, "PowerAspm", StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreAspmRecord(rec);
                        successCount++;
                        result.Logs.Add("[已還原 PCIe ASPM 電源設定] " + rec.OriginalValue);
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    result.Logs.Add(string.Format("[還原失敗] {0} ({1})：{2}", rec.TargetKey, rec.ActionType, ex.Message));
                }
            }

            // Success means no record threw; records skipped by scope or with unknown types do not
            // change either count.
            result.RestoredCount = successCount;
            result.ErrorCount = errorCount;
            result.Success = errorCount == 0;
            result.Message = errorCount == 0
                ? string.Format("還原完成！已成功還原 {0} 項設定（部分核心設定將於重新開機後完全恢復）。", successCount)
                : string.Format("已還原 {0} 項設定，另有 {1} 項發生異常，請檢視詳細記錄。", successCount, errorCount);

            return result;
        }

        /// <summary>
        /// 驗證啟動捷徑還原路徑是否位於備份隔離區與受管啟動資料夾內（回傳 false 時 <paramref name="error"/> 內含原因）。
        /// </summary>
        public static bool ValidateStartupShortcutRestorePaths(
            string quarantinePath,
            string targetKey,
            string backupDir,
            IList<string> allowedStartupRootsOverride,
            out string error)
        {
            // Checks stop at the first failure, with error holding the reason. They run in this
            // order: blank paths, UNC or device paths, normalization, the quarantine source's
            // location, the target's location and startup-root membership, then the .lnk or .url
            // extension on both paths.
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(quarantinePath) || string.IsNullOrWhiteSpace(targetKey))
            {
                error = "還原捷徑路徑不可為空";
                return false;
            }

            if (PelviMex.Core.Safety.SafePathGuard.IsExtendedOrUncPath(quarantinePath)
                || PelviMex.Core.Safety.SafePathGuard.IsExtendedOrUncPath(targetKey))
            {
                error = "還原捷徑不允許 UNC 或裝置路徑";
                return false;
            }

            string qFull = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(quarantinePath);
            string tFull = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(targetKey);
            // The quarantine root is rebuilt from the backupDir argument, so the containment check
            // is made against that directory's quarantine folder.
            string quarantineRoot = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(Path.Combine(backupDir ?? string.Empty, "quarantine"));

            if (string.IsNullOrEmpty(qFull) || string.IsNullOrEmpty(tFull) || string.IsNullOrEmpty(quarantineRoot))
            {
                error = "無法正規化捷徑還原路徑";
                return false;
            }

            // The source may not be in a hard-denied location or under any reparse point; this is
            // checked before its containment in the quarantine root.
            if (PelviMex.Core.Safety.SafePathGuard.IsInHardDeniedPath(qFull)
                || PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(qFull))
            {
                error = "隔離來源路徑位於禁止目錄或符號連結";
                return false;
            }

            // SafePathGuard.IsSubPathOf 已允許隔離區根目錄本身，此處須先排除隔離區根目錄
            // A source equal to the quarantine root, compared case-insensitively after removing
            // trailing backslashes, is rejected along with anything outside it.
            if (string.Equals(qFull.TrimEnd('\\'), quarantineRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || !PelviMex.Core.Safety.SafePathGuard.IsSubPathOf(qFull, quarantineRoot))
            {
                error = "隔離來源檔案超出備份隔離區範圍：" + quarantinePath;
                return false;
            }

            if (PelviMex.Core.Safety.SafePathGuard.IsInHardDeniedPath(tFull)
                || PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(tFull))
            {
                error = "還原目標路徑位於禁止目錄或符號連結";
                return false;
            }

            // The target must also pass FixExecutorService.IsAllowedStartupFilePath with the
            // caller's override list, which may be null.
            if (!FixExecutorService.IsAllowedStartupFilePath(tFull, allowedStartupRootsOverride))
            {
                error = "還原目標路徑超出系統啟動資料夾範圍：" + targetKey;
                return false;
            }

            // Both ends must be .lnk or .url files, so a quarantined file is only moved back as a
            // shortcut to a shortcut name.
            bool quarantineIsShortcut = qFull.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                || qFull.EndsWith(".url", StringComparison.OrdinalIgnoreCase);
            bool targetIsShortcut = tFull.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                || tFull.EndsWith(".url", StringComparison.OrdinalIgnoreCase);
            if (!quarantineIsShortcut || !targetIsShortcut)
            {
                error = "啟動資料夾還原僅允許 .lnk 或 .url 捷徑檔案：" + targetKey;
                return false;
            }

            return true;
        }

        /// <summary>
        /// 還原時限縮登錄寫入範圍：以 OS 啟動登錄機碼與 FixExecutor 寫入白名單為上限。
        /// </summary>
        public static bool IsAllowedRegistryRestoreTarget(string targetKey, string valueName)
        {
            // Allowed when FixExecutorService accepts the normalized key and value for writing, or
            // when the key is a startup Run key and the value name is not blank. A blank value
            // name under a Run key passes only through the write list.
            string normalized = FixExecutorService.NormalizeRegistryKeyPath(targetKey);
            bool inWriteWhitelist = FixExecutorService.IsAllowedRegistryWriteTarget(normalized, valueName);
            bool inStartupRun = FixExecutorService.IsAllowedStartupRunKey(normalized) && !string.IsNullOrWhiteSpace(valueName);
            return inWriteWhitelist || inStartupRun;
        }

        /// <summary>
        /// 還原單筆登錄值或啟動登錄機碼變更（目標須先通過 <see cref="IsAllowedRegistryRestoreTarget"/> 與台灣安全白名單）。
        /// </summary>
        private static void RestoreRegistryRecord(BackupActionRecord rec)
        {
            string normalizedTarget = FixExecutorService.NormalizeRegistryKeyPath(rec.TargetKey);
            RegistryKey root;
            string subPath;
            if (!TrySplitRegistryPath(normalizedTarget, out root, out subPath))
            {
                throw new InvalidOperationException("無效的登錄路徑：" + rec.TargetKey);
            }

            // When the path names a service key, the service name, display name, image path and
            // target are checked against TaiwanSafeWhitelist first; a protected match throws.
            string serviceName = FixExecutorService.TryExtractServiceNameFromRegistryPath(normalizedTarget);
            if (!string.IsNullOrEmpty(serviceName))
            {
                string imagePath;
                string displayName;
                FixExecutorService.ReadServiceRegistryMetadata(serviceName, out displayName, out imagePath);
                PelviMex.Core.Safety.WhitelistMatchResult serviceGuard =
                    PelviMex.Core.Safety.TaiwanSafeWhitelist.Check(serviceName, displayName, imagePath + " " + normalizedTarget);
                if (serviceGuard.IsProtected)
                {
                    throw new UnauthorizedAccessException(string.Format(
                        "安全白名單攔截服務登錄還原（{0}）：{1}",
                        serviceGuard.Category,
                        serviceGuard.Reason));
                }
            }

            // Keys outside the allowed restore targets throw, even if the snapshot file lists
            // them.
            if (!IsAllowedRegistryRestoreTarget(normalizedTarget, rec.ValueName))
            {
                throw new UnauthorizedAccessException(
                    "拒絕還原非本工具受管範圍的登錄機碼：" + rec.TargetKey + " -> " + rec.ValueName);
            }

            // Startup Run values get a second whitelist check on the value name and the stored
            // command text, so an entry the whitelist marks protected is not written back.
            bool isStartupRunValue = FixExecutorService.IsAllowedStartupRunKey(normalizedTarget)
                && !string.IsNullOrWhiteSpace(rec.ValueName);
            if (isStartupRunValue)
            {
                PelviMex.Core.Safety.WhitelistMatchResult guard =
                    PelviMex.Core.Safety.TaiwanSafeWhitelist.Check(
                        rec.ValueName,
                        rec.OriginalValue,
                        normalizedTarget + " " + (rec.OriginalValue ?? string.Empty));
                if (guard.IsProtected)
                {
                    throw new UnauthorizedAccessException(string.Format(
                        "安全白名單攔截登錄還原（{0}）：{1}",
                        guard.Category,
                        guard.Reason));
                }
            }

            if (!rec.ExistedBefore)
            {
                // 原先並不存在此值，刪除它恢復原狀
                using (RegistryKey key = root.OpenSubKey(subPath, true))
                {
                    // Deletion happens only when both the key and the value exist. A missing key
                    // is not created, and the false flag stops DeleteValue from throwing on a
                    // missing value.
                    if (key != null && key.GetValue(rec.ValueName) != null)
                    {
                        key.DeleteValue(rec.ValueName, false);
                    }
                }
            }
            else
            {
                // CreateSubKey opens the key for writing, or recreates it if it was removed, so
                // the original value can be written back. The value is decoded with its stored
                // kind, so ExpandString keeps its %VAR% text.
                using (RegistryKey key = root.CreateSubKey(subPath))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("無法開啟登錄機碼：" + rec.TargetKey);
                    }

                    RegistryValueKind restoreKind;
                    object restoreValue = DecodeRegistryValueForRestore(rec.OriginalValueKind, rec.OriginalValue, out restoreKind);
                    key.SetValue(rec.ValueName, restoreValue, restoreKind);
                }
            }
        }

        /// <summary>
        /// 還原啟動資料夾捷徑檔案（從隔離備份位置移回原始啟動資料夾路徑，須先通過備份隔離區與啟動根範圍驗證）。
        /// </summary>
        private void RestoreStartupShortcutRecord(BackupActionRecord rec)
        {
            // A record with no quarantine path or target is skipped without error, and the caller
            // counts it as restored.
            if (string.IsNullOrEmpty(rec.QuarantinePath) || string.IsNullOrEmpty(rec.TargetKey))
            {
                return;
            }

            string error;
            // Validation uses this instance's backup directory and startup-root override; any
            // failure becomes an UnauthorizedAccessException that carries the reason.
            if (!ValidateStartupShortcutRestorePaths(rec.QuarantinePath, rec.TargetKey, _backupDir, _allowedStartupRootsOverride, out error))
            {
                throw new UnauthorizedAccessException("安全護欄攔截啟動捷徑還原：" + error);
            }

            string quarantineSource = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(rec.QuarantinePath);
            string restoreDest = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(rec.TargetKey);

            // When the quarantined copy is gone but the shortcut is already back in place, the
            // record counts as done, so restoring the same snapshot again does not fail. With
            // neither file present, it throws.
            if (!File.Exists(quarantineSource))
            {
                if (File.Exists(restoreDest))
                {
                    return;
                }
                throw new FileNotFoundException("找不到隔離備份的捷徑檔案", quarantineSource);
            }

            string parentDir = Path.GetDirectoryName(restoreDest);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // An existing shortcut at the destination is deleted first because File.Move does not
            // overwrite; the quarantined copy then takes its place.
            if (File.Exists(restoreDest))
            {
                File.Delete(restoreDest);
            }

            File.Move(quarantineSource, restoreDest);
        }

        /// <summary>
        /// 還原 Windows 服務啟動類型：僅限「原本就存在」之紀錄且 Start 僅 2/3/4，優先經 SCM 設定，失敗時改寫登錄。
        /// </summary>
        private static void RestoreServiceRecord(BackupActionRecord rec)
        {
            // Records captured without a Start value are skipped rather than treated as errors,
            // and the caller counts them as restored.
            if (!rec.ExistedBefore || string.IsNullOrEmpty(rec.OriginalValue))
            {
                return;
            }

            if (!FixExecutorService.IsValidServiceName(rec.TargetKey))
            {
                throw new UnauthorizedAccessException("無效的服務名稱（禁止路徑分隔字元）：" + rec.TargetKey);
            }

            int val;
            // FixExecutorService.IsValidServiceStartValue must accept the stored text. It supplies
            // the integer used by both the SCM call and the registry fallback.
            if (!FixExecutorService.IsValidServiceStartValue(rec.OriginalValue, out val))
            {
                throw new InvalidOperationException("無效的服務啟動類型（僅允許 2/3/4）：" + rec.OriginalValue);
            }

            string imagePath;
            string displayName;
            FixExecutorService.ReadServiceRegistryMetadata(rec.TargetKey, out displayName, out imagePath);
            // The service is checked against TaiwanSafeWhitelist using its name plus the display
            // name and image path from its registry key. It is then checked against
            // IsProtectedSystemOrDriverService with the start value about to be written.
            PelviMex.Core.Safety.WhitelistMatchResult guard =
                PelviMex.Core.Safety.TaiwanSafeWhitelist.Check(rec.TargetKey, displayName, imagePath);
            if (guard.IsProtected)
            {
                throw new UnauthorizedAccessException(string.Format(
                    "安全白名單攔截服務還原（{0}）：{1}",
                    guard.Category,
                    guard.Reason));
            }

            if (FixExecutorService.IsProtectedSystemOrDriverService(rec.TargetKey, val))
            {
                throw new UnauthorizedAccessException(
                    "系統核心／驅動程式服務保護攔截服務還原：" + rec.TargetKey);
            }

            string serviceName = rec.TargetKey.Trim();
            // NativeMethods.TrySetServiceStartConfig is tried first with the captured
            // DelayedAutostart. Only when it returns false are Start, and DelayedAutostart if
            // captured, written under the service key; a missing key there writes nothing and
            // raises no error.
            if (!NativeMethods.TrySetServiceStartConfig(serviceName, val, rec.OriginalDelayedAutostart))
            {
                string keyPath = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue("Start", val, RegistryValueKind.DWord);
                        if (rec.OriginalDelayedAutostart.HasValue)
                        {
                            key.SetValue("DelayedAutostart", rec.OriginalDelayedAutostart.Value, RegistryValueKind.DWord);
                        }
                    }
                }
            }

            // 若備份時服務原本為「正在運行」且啟動類型為自動或手動，啟動類型寫回後，
            // 立即重啟該服務以恢復修復前狀態；停用類型不在還原時啟動。
            if (ShouldRestartRestoredService(rec, val))
            {
                try
                {
                    using (var sc = new ServiceController(serviceName))
                    {
                        // The service is started only when it is currently Stopped, and the wait
                        // is capped at eight seconds. A timeout or start failure is swallowed
                        // because the start type has already been written.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(8));
                        }
                    }
                }
                catch
                {
                    // 啟動類型已還原寫入成功，服務重啟為最佳努力行為（失敗一律忽略，不阻斷還原）
                }
            }
        }

        /// <summary>
        /// 將系統交流電（AC）省電模式下 PCI Express 連結狀態省電 (ASPM) 還原至快照紀錄狀態。
        /// </summary>
        private static void RestoreAspmRecord(BackupActionRecord rec)
        {
            // Records captured without a value are skipped. The stored text must pass
            // FixExecutorService.IsValidAspmValue, and a false return from
            // CommandRunner.SetPcieAspmAcValue becomes an exception, so the restore loop counts
            // the item as failed.
            if (!rec.ExistedBefore || string.IsNullOrEmpty(rec.OriginalValue))
            {
                return;
            }

            int val;
            if (!FixExecutorService.IsValidAspmValue(rec.OriginalValue, out val))
            {
                throw new InvalidOperationException("無效的 PCIe ASPM 還原值（僅允許 0/1/2）：" + rec.OriginalValue);
            }

            bool ok = CommandRunner.SetPcieAspmAcValue(val);
            if (!ok)
            {
                throw new InvalidOperationException("powercfg 還原 ASPM 失敗");
            }
        }

        /// <summary>
        /// 將完整的 Registry 字串分拆為標準 RegistryKey 根物件與子路徑名稱。
        /// 可辨識 HKCU、HKEY_CURRENT_USER、HKLM、HKEY_LOCAL_MACHINE（路徑先經正規化）。
        /// </summary>
        public static bool TrySplitRegistryPath(string fullPath, out RegistryKey rootKey, out string subPath)
        {
            rootKey = null;
            subPath = string.Empty;
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            string normalized = FixExecutorService.NormalizeRegistryKeyPath(fullPath);

            // The path is normalized before splitting. A missing backslash, a leading one, or a
            // trailing one with nothing after it returns false. Example: HKLM\SOFTWARE\X gives
            // LocalMachine and SOFTWARE\X, while HKLM\ alone is rejected.
            int slashIndex = normalized.IndexOf('\\');
            if (slashIndex <= 0 || slashIndex >= normalized.Length - 1)
            {
                return false;
            }

            string rootPrefix = normalized.Substring(0, slashIndex).ToUpperInvariant();
            // subPath is filled before the hive is recognised, so on a false return for an unknown
            // hive such as HKCR it still holds text; callers must go by the return value.
            subPath = normalized.Substring(slashIndex + 1);

            if (rootPrefix == "HKLM" || rootPrefix == "HKEY_LOCAL_MACHINE")
            {
                rootKey = Registry.LocalMachine;
                return true;
            }

            if (rootPrefix == "HKCU" || rootPrefix == "HKEY_CURRENT_USER")
            {
                rootKey = Registry.CurrentUser;
                return true;
            }

            // Only the local machine and current user hives are recognised. Any other prefix
            // returns false, which capture treats as nothing to read and restore treats as an
            // invalid path.
            return false;
        }
    }
}
