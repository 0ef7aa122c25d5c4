/*
 * Builds a fixed allowlist of cleanable categories from the current user's known folders: temp
 * folders, crash dumps, app and browser caches, shader caches, update downloads, the recycle bin
 * and the DNS cache. It then either measures or deletes what each category holds. Every public
 * entry point rebuilds the list through BuildAllowlistedDefinitions, so category paths reflect the
 * folders that exist at call time. Scanning walks each path with ScanDirectorySafe under a shared
 * per-category file and time budget, while cleaning runs CleanDirectorySafe per path, which
 * re-checks each file against SafePathGuard and a resolved root before deleting. Recycle bin and
 * DNS categories bypass the file walk and call NativeMethods, and categories with guard process
 * names are skipped at clean time while one of those processes runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using PelviMex.Models;
using PelviMex.Core.Safety;
using PelviMex.Core.SystemUtil;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Holds no instance fields, so separate calls share nothing but the constants and the two
    /// sentinel arrays, and each call builds its own definitions and results.
    /// </summary>
    public class JunkCleanerService
    {
        // 安全上限：每類別最多列舉之項目數，避免巨型快取目錄使掃描無限耗時。
        public const int MaxEntriesPerCategory = 100000;

        /// <summary>
        /// 每類快取目錄之掃描耗時上限（毫秒），為「每類別」獨立預算；達上限即中止該類別掃描。
        /// </summary>
        public const int CategoryScanBudgetMs = 4000;

        /// <summary>
        /// File names probed for locks directly inside a cache directory by
        /// IsCacheIndexDirectoryLocked; if any of them is locked, inaccessible or unsafe, the whole
        /// directory is left alone during cleaning.
        /// </summary>
        private static readonly string[] TopLevelCacheIndexSentinels = new[] { "index", "data_0", "data_1", "data_2", "data_3" };

        /// <summary>
        /// Deletion order used by CleanDirectorySafe before it deletes a cache directory's other
        /// files: the two index entries come first, then the data files. Position matters, because
        /// a failed delete at index 0 or 1 always aborts the directory, while a failure at a later
        /// entry aborts it only if the file is still there.
        /// </summary>
        private static readonly string[] OrderedCacheInvalidationSentinels = new[] { "index", "index-dir\\the-real-index", "data_0", "data_1", "data_2", "data_3" };

        /// <summary>
        /// Internal description of one category. The display fields and Paths are copied onto the
        /// public JunkCategory, while the flags decide how scanning and cleaning treat it.
        /// </summary>
        private class CategoryDefinition
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string SafetyNote { get; set; }
            public bool DefaultSelected { get; set; }
            public bool RequiresAdmin { get; set; }
            /// <summary>
            /// When true, scanning skips files whose extension
            /// SafePathGuard.IsExtensionForbiddenForAppCache rejects, and cleaning first runs the
            /// index-lock check and ordered sentinel deletion on each directory.
            /// </summary>
            public bool IsAppCache { get; set; }
            /// <summary>
            /// When true, files and, during cleaning, empty directories that
            /// SafePathGuard.IsFreshTempFile reports as fresh under a window argument of 10 are
            /// kept.
            /// </summary>
            public bool ApplyFreshTempGrace { get; set; }
            /// <summary>
            /// The recycle bin and DNS kinds are handled by NativeMethods calls and never walk
            /// Paths; their definitions add no paths.
            /// </summary>
            public bool IsRecycleBin { get; set; }
            public bool IsDnsCache { get; set; }
            /// <summary>
            /// Names handed to the running check. An empty array means the category is never
            /// skipped because of a running app.
            /// </summary>
            public string[] GuardProcessNames { get; set; }
            /// <summary>
            /// Label for the skip message; when it is empty the category Title is shown instead.
            /// </summary>
            public string GuardDisplayName { get; set; }
            public List<string> Paths { get; set; }

            /// <summary>
            /// These defaults keep Paths and GuardProcessNames non-null, so the loops and length
            /// checks elsewhere need no null test on a freshly built definition.
            /// </summary>
            public CategoryDefinition() { Paths = new List<string>(); GuardProcessNames = new string[0]; GuardDisplayName = string.Empty; }
        }

        /// <summary>
        /// 純靜態分類清單（不掃描磁碟）：回傳可用分類項目與預設勾選狀態。
        /// </summary>
        public List<JunkCategory> GetCategoryMetadataOnly()
        {
            // Builds definitions without measuring any file size; the only disk access here is the
            // existence and subfolder probes made while the path lists are assembled.
            var defs = BuildAllowlistedDefinitions();
            var categories = new List<JunkCategory>();
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                categories.Add(new JunkCategory
                {
                    Id = d.Id,
                    Title = d.Title,
                    Description = d.Description,
                    SafetyNote = d.SafetyNote,
                    DefaultSelected = d.DefaultSelected,
                    IsSelected = d.DefaultSelected,
                    RequiresAdmin = d.RequiresAdmin,
                    IsAppCache = d.IsAppCache,
                    TargetPaths = new List<string>(d.Paths)
                });
            }
            return categories;
        }

        /// <summary>
        /// 掃描所有白名單項目之「可用空間大小」與「可刪檔案數量」。
        /// </summary>
        public List<JunkCategory> ScanAllCategories()
        {
            // Rebuilt on every call, so a cache folder created or removed since the last scan is
            // picked up or dropped.
            List<CategoryDefinition> defs = BuildAllowlistedDefinitions();
            List<JunkCategory> categories = new List<JunkCategory>();
            // One timestamp for the whole scan, so the freshness grace window is measured from the
            // same instant for every path of every category.
            DateTime utcNow = DateTime.UtcNow;

            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                var category = new JunkCategory
                {
                    Id = d.Id,
                    Title = d.Title,
                    Description = d.Description,
                    SafetyNote = d.SafetyNote,
                    DefaultSelected = d.DefaultSelected,
                    IsSelected = d.DefaultSelected,
                    RequiresAdmin = d.RequiresAdmin,
                    IsAppCache = d.IsAppCache,
                    TargetPaths = new List<string>(d.Paths)
                };

                if (d.IsRecycleBin)
                {
                    // 資源回收筒：以 SHQueryRecycleBin API 回報可回收檔案數/大小（不巡訪 $Recycle.Bin）
                    long bytes;
                    // Recycle bin sizes come from the query alone; no directory under the bin is
                    // walked.
                    long items;
                    // If the query fails, EstimatedBytes and FileCount keep their starting values
                    // and the category still appears in the list.
                    if (NativeMethods.TryQueryRecycleBin(out bytes, out items))
                    {
                        category.EstimatedBytes = bytes;
                        // Clamped because FileCount is an int while the query reports a long
                        // count; for example 3,000,000,000 items would show as int.MaxValue
                        // instead of overflowing to a negative number.
                        category.FileCount = items > int.MaxValue ? int.MaxValue : (int)items;
                    }
                }
                else if (d.IsDnsCache)
                {
                    // DNS Cache 刷新沒有可估算之檔案大小與數量，標註為 1（代表一項執行任務）以確保 UI 顯示不為空。
                    category.EstimatedBytes = 0;
                    // The 1 stands for the single flush action, so the UI never shows an empty DNS
                    // row.
                    category.FileCount = 1;
                }
                else
                {
                    // 每類別共用時間預算與檔數預算，依序掃描各路徑。
                    var catSw = Stopwatch.StartNew();
                    int remainingFileBudget = MaxEntriesPerCategory;
                    for (int p = 0; p < d.Paths.Count; p++)
                    {
                        // Example: if the first path took 3,700 ms, catLeft is 300 and the next
                        // path is scanned with a 300 ms budget of its own.
                        long catLeft = CategoryScanBudgetMs - catSw.ElapsedMilliseconds;
                        // With 10 ms or less left, or no file budget left, no further path is
                        // started, and the remaining paths add nothing to the estimate.
                        if (catLeft <= 10 || remainingFileBudget <= 0) break; // 類別預算已盡 → 放棄剩餘路徑
                        // Passing the remaining file budget as maxEntries makes ScanDirectorySafe
                        // stop once the category total is reached, not after a fresh 100000
                        // entries per path.
                        DirectoryScanStats stats = ScanDirectorySafe(d.Paths[p], d.IsAppCache, d.ApplyFreshTempGrace, utcNow, remainingFileBudget, (int)catLeft);
                        category.EstimatedBytes += stats.TotalBytes;
                        category.FileCount += stats.FileCount;
                        category.SkippedCount += stats.SkippedCount;
                        // Both counted and skipped entries use up the budget. For example, 60,000
                        // files plus 5,000 skipped on the first path leave 35,000 for the rest.
                        remainingFileBudget -= (stats.FileCount + stats.SkippedCount);
                    }
                }

                categories.Add(category);
            }

            return categories;
        }

        /// <summary>
        /// 依分類代號清理；相依程序（如瀏覽器）開啟中之分類將略過。
        /// </summary>
        public List<JunkCleanResult> CleanByCategoryIds(IList<string> categoryIds)
        {
            // Uses the real process lookup; the overload below accepts another check in its place.
            return CleanByCategoryIds(categoryIds, IsAnyProcessRunning);
        }

        /// <summary>
        /// Results come out in definition order, not in the order of categoryIds, and an id that
        /// matches no definition produces no result at all.
        /// </summary>
        public List<JunkCleanResult> CleanByCategoryIds(IList<string> categoryIds, Func<string[], bool> isRunningCheck)
        {
            List<JunkCleanResult> results = new List<JunkCleanResult>();
            // A null or empty selection returns an empty list before any definitions are built.
            if (categoryIds == null || categoryIds.Count == 0) return results;
            // A null check falls back to IsAnyProcessRunning, so passing null does not turn the
            // running-app guard off.
            if (isRunningCheck == null) isRunningCheck = IsAnyProcessRunning;

            // Case-insensitive set, so "chromecache" selects the same category as "ChromeCache",
            // and duplicate ids select it only once.
            HashSet<string> selectedIds = new HashSet<string>(categoryIds, StringComparer.OrdinalIgnoreCase);
            List<CategoryDefinition> defs = BuildAllowlistedDefinitions();
            // One timestamp for the whole run, so the grace window is judged from the same instant
            // for every path cleaned.
            DateTime utcNow = DateTime.UtcNow;

            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (!selectedIds.Contains(d.Id)) continue;

                var res = new JunkCleanResult { CategoryId = d.Id, CategoryTitle = d.Title };

                if (d.IsRecycleBin)
                {
                    // 量測可清理大小→清空資源回收筒→再次量測取實際釋放值。
                    long bytesBefore;
                    // The item count from this first query is handed to the empty call.
                    long itemsBefore;
                    NativeMethods.TryQueryRecycleBin(out bytesBefore, out itemsBefore);
                    bool ok = NativeMethods.TryEmptyRecycleBin(itemsBefore);
                    long bytesAfter;
                    long itemsAfter;
                    bool hasAfter = NativeMethods.TryQueryRecycleBin(out bytesAfter, out itemsAfter);
                    // When the second query works, the freed amount is the before/after
                    // difference; otherwise the whole before amount is reported, but only if
                    // emptying succeeded. Example: 500 MB before and 120 MB after (items in use)
                    // reports 380 MB, and Math.Max keeps the result at zero if the bin grew
                    // meanwhile.
                    long freedBytes = hasAfter ? Math.Max(0, bytesBefore - bytesAfter) : (ok ? bytesBefore : 0);
                    long freedItems = hasAfter ? Math.Max(0, itemsBefore - itemsAfter) : (ok ? itemsBefore : 0);
                    res.Success = ok;
                    res.BytesFreed = freedBytes;
                    // Clamped to int for the same reason as in ScanAllCategories.
                    res.FilesDeleted = freedItems > int.MaxValue ? int.MaxValue : (int)freedItems;
                    res.Message = ok ? "已清空資源回收筒" : "無法清空資源回收筒（部分項目可能正在使用中）";
                    results.Add(res);
                    continue;
                }

                if (d.IsDnsCache)
                {
                    // A flush frees no disk space, so BytesFreed stays 0 and FilesDeleted of 1
                    // marks a flush that worked; BuildPostCleanWebNavigationHint reads that 1 as
                    // success.
                    bool ok = NativeMethods.FlushDnsCache();
                    res.Success = ok;
                    res.BytesFreed = 0;
                    res.FilesDeleted = ok ? 1 : 0;
                    res.Message = ok ? "已成功刷新 Windows DNS 解析快取（秒解網頁打不開與舊 IP 連線異常）" : "DNS 解析快取刷新失敗，請稍後再試或重新開機";
                    results.Add(res);
                    continue;
                }

                // 相依程序執行中時不清理，只回報略過原因。
                if (d.GuardProcessNames != null
                    && d.GuardProcessNames.Length > 0
                    && isRunningCheck(d.GuardProcessNames))
                {
                    string appLabel = !string.IsNullOrEmpty(d.GuardDisplayName) ? d.GuardDisplayName : d.Title;
                    // A skip still reports Success as true; callers tell a skip apart through
                    // SkippedBecauseRunning and the zero counts.
                    res.Success = true;
                    res.SkippedBecauseRunning = true;
                    res.RunningAppDisplayName = appLabel;
                    res.BytesFreed = 0;
                    res.FilesDeleted = 0;
                    res.FilesSkipped = 0;
                    res.Message = string.Format("偵測到 {0} 正在開啟中，為避免開啟中的網頁／視窗畫面錯亂已自動略過（關閉後即可完整清理）", appLabel);
                    results.Add(res);
                    continue;
                }

                // Windows 更新快取：刪除前嘗試暫停 wuauserv，完成後再啟動。
                bool requestedUpdateServiceStop = string.Equals(d.Id, "WindowsUpdateCache", StringComparison.OrdinalIgnoreCase);
                bool didStopUpdateService = false;
                if (requestedUpdateServiceStop)
                {
                    // Only a stop made by this call is undone later; if the service was not
                    // running, or stopping it failed, it is left as it was.
                    didStopUpdateService = TryStopWindowsUpdateService();
                }

                try
                {
                    // Paths are cleaned in order and their counts summed. Unlike scanning, there
                    // is no time or file budget here.
                    for (int p = 0; p < d.Paths.Count; p++)
                    {
                        DirectoryCleanStats stats = CleanDirectorySafe(d.Paths[p], d.IsAppCache, d.ApplyFreshTempGrace, utcNow);
                        res.BytesFreed += stats.BytesFreed;
                        res.FilesDeleted += stats.FilesDeleted;
                        res.FilesSkipped += stats.FilesSkipped;
                        res.LockedCacheDirsSkipped += stats.LockedCacheDirsSkipped;
                    }
                }
                finally
                {
                    // The finally block runs even if cleaning a path throws, so a service that
                    // this call stopped is still restarted before the exception leaves the method.
                    if (requestedUpdateServiceStop && didStopUpdateService)
                    {
                        // 無論清理是否正常皆還原服務，避免 Windows Update 服務長期停用。
                        TryRestartWindowsUpdateService();
                    }
                }

                // Success is set regardless of how many files were skipped; per-file failures show
                // only in FilesSkipped and LockedCacheDirsSkipped.
                res.Success = true;
                // 若有鎖定中之快取索引目錄被略過，在摘要中如實告知。
                if (res.LockedCacheDirsSkipped > 0)
                {
                    res.Message = string.Format("已刪除 {0} 個檔案，略過 {1} 個保護或使用中檔案（已完整略過 {2} 個鎖定中之快取索引目錄以防網頁異常）", res.FilesDeleted, res.FilesSkipped, res.LockedCacheDirsSkipped);
                }
                else
                {
                    res.Message = string.Format("已刪除 {0} 個檔案，略過 {1} 個保護或使用中檔案", res.FilesDeleted, res.FilesSkipped);
                }

                results.Add(res);
            }

            return results;
        }

        /// <summary>
        /// 以 Process.GetProcessesByName 偵測任一指定程序是否執行中，並釋放取得之 Process 物件。
        /// </summary>
        public static bool IsAnyProcessRunning(string[] processNames)
        {
            // A null or empty list means there is nothing to guard, so the answer is false.
            if (processNames == null || processNames.Length == 0) return false;

            for (int i = 0; i < processNames.Length; i++)
            {
                string name = processNames[i];
                // Blank entries are ignored, and the other names are trimmed before the lookup,
                // which expects a process name without its .exe extension.
                if (string.IsNullOrWhiteSpace(name)) continue;

                Process[] procs = null;
                try
                {
                    procs = Process.GetProcessesByName(name.Trim());
                    // Returns on the first name that has any matching process; the finally block
                    // still disposes that array before the method returns.
                    if (procs != null && procs.Length > 0) return true;
                }
                catch
                {
                    // 無法列舉程序時略過
                }
                finally
                {
                    // Every Process object from the lookup is disposed, on the early return as
                    // well, and a failing Dispose is swallowed so it cannot stop the check.
                    if (procs != null)
                    {
                        for (int j = 0; j < procs.Length; j++)
                        {
                            try { if (procs[j] != null) procs[j].Dispose(); } catch { }
                        }
                    }
                }
            }

            // False also when every lookup threw, so an enumeration failure lets cleaning go
            // ahead.
            return false;
        }

        /// <summary>
        /// 依分類代號回傳該分類之相依程序名稱（無則回傳空陣列）。
        /// </summary>
        public static string[] GetGuardProcessNamesForCategory(string categoryId)
        {
            // A blank id gives an empty array rather than null, so the result can go straight to
            // IsAnyProcessRunning.
            if (string.IsNullOrWhiteSpace(categoryId)) return new string[0];
            // Rebuilds the full definition list, folder probes included, just to read one field.
            List<CategoryDefinition> defs = BuildAllowlistedDefinitions();
            for (int i = 0; i < defs.Count; i++)
            {
                // The id is trimmed and matched without regard to case, the same way
                // CleanByCategoryIds selects categories.
                if (string.Equals(defs[i].Id, categoryId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // An unknown id also ends in an empty array below, never null.
                    return defs[i].GuardProcessNames ?? new string[0];
                }
            }
            return new string[0];
        }

        /// <summary>
        /// 以預設檔數上限與類別時間預算掃描目錄。
        /// </summary>
        public static DirectoryScanStats ScanDirectorySafe(string rootDir, bool isAppCache, bool applyFreshTempGrace, DateTime utcNow)
        {
            // Uses the full per-category file cap and time budget for a single directory.
            return ScanDirectorySafe(rootDir, isAppCache, applyFreshTempGrace, utcNow, MaxEntriesPerCategory, CategoryScanBudgetMs);
        }

        /// <summary>
        /// 具備安全邊界驗證及 Reparse Point 規避之 DFS 堆疊掃描；達檔數上限或時間預算即中止並標記 IsTruncated。
        /// </summary>
        public static DirectoryScanStats ScanDirectorySafe(string rootDir, bool isAppCache, bool applyFreshTempGrace, DateTime utcNow, int maxEntries, int budgetMs)
        {
            // Stats start at zero, and every early return below gives an empty result rather than
            // an error.
            DirectoryScanStats stats = new DirectoryScanStats();

            if (string.IsNullOrWhiteSpace(rootDir)) return stats;
            if (!Directory.Exists(rootDir)) return stats;

            string normalizedRootPath = SafePathGuard.NormalizeFullPath(rootDir);
            // A root that SafePathGuard refuses is not walked at all.
            if (!SafePathGuard.CanSafelyCleanDirectory(normalizedRootPath)) return stats;

            // Non-positive limits fall back to the defaults.
            if (maxEntries <= 0) maxEntries = MaxEntriesPerCategory;
            if (budgetMs <= 0) budgetMs = CategoryScanBudgetMs;

            // The trailing separator stops a sibling such as C:\Temp2 from passing a StartsWith
            // test against C:\Temp.
            string safeRootPrefix = SafePathGuard.EnsureTrailingSeparator(normalizedRootPath);

            // An explicit stack instead of recursion walks the tree depth first without growing
            // the call stack; subdirectories come off in reverse of the order they were pushed.
            Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(normalizedRootPath));

            Stopwatch flow = Stopwatch.StartNew();
            // Counts every enumerated entry, files and directories, kept or skipped alike; this is
            // the number that maxEntries limits.
            int nVisited = 0;

            while (stack.Count > 0)
            {
                // 雙重停止條件：檔數上限 OR 類別時間預算
                if (nVisited >= maxEntries || flow.ElapsedMilliseconds >= budgetMs)
                {
                    // IsTruncated tells the caller the totals cover only part of the tree.
                    stats.IsTruncated = true;
                    break;
                }

                DirectoryInfo current = stack.Pop();
                string dirPath = current.FullName;

                // 超出根目錄、位於禁區或本身為 Reparse Point 之目錄不下降。
                if (!SafePathGuard.IsSubPathOf(dirPath, normalizedRootPath)
                    || SafePathGuard.IsInHardDeniedPath(dirPath)
                    || SafePathGuard.IsReparsePoint(dirPath))
                {
                    // A rejected directory counts as one skipped entry, and none of its contents
                    // is enumerated.
                    stats.SkippedCount++;
                    continue;
                }

                try
                {
                    // Enumeration is lazy, so a stop partway through a huge directory does not
                    // read the rest of it.
                    foreach (FileSystemInfo info in current.EnumerateFileSystemInfos())
                    {
                        // 每 64 項檢查一次時間預算。
                        if (nVisited >= maxEntries || (nVisited > 0 && (nVisited % 64 == 0) && flow.ElapsedMilliseconds >= budgetMs))
                        {
                            // Break leaves only this directory's loop; the outer loop then sees
                            // the same limit on its next pass and stops the whole walk.
                            stats.IsTruncated = true;
                            break;
                        }
                        // The count rises before the entry is tested, so skipped entries consume
                        // the cap too. The stopwatch is read only when the count is a nonzero
                        // multiple of 64 (64, 128, …), while the entry cap is tested on every
                        // entry.
                        nVisited++;

                        try
                        {
                            string childPath = info.FullName;
                            DirectoryInfo subDir = info as DirectoryInfo;

                            if (subDir != null)
                            {
                                // Reparse Point 保護：不進入 Junction/Symbolic Link 子目錄。
                                if ((subDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint
                                    || !childPath.StartsWith(safeRootPrefix, StringComparison.OrdinalIgnoreCase)
                                    || SafePathGuard.IsInHardDeniedPath(childPath))
                                {
                                    stats.SkippedCount++;
                                    continue;
                                }

                                // Only queued here; its own entries are counted when it is popped,
                                // under the same limits.
                                stack.Push(subDir);

                                continue;
                            }

                            FileInfo file = info as FileInfo;
                            // An entry that is neither a file nor a directory is ignored, but it
                            // has already been counted in nVisited.
                            if (file == null) continue;

                            // A file is skipped if it lies outside the root prefix, sits under a
                            // denied path or is a reparse point. It is also skipped if its
                            // extension is forbidden in an app-cache category, or if it is fresh
                            // under the grace rule with a window argument of 10.
                            if (!childPath.StartsWith(safeRootPrefix, StringComparison.OrdinalIgnoreCase)
                                || SafePathGuard.IsInHardDeniedPath(childPath)
                                || (file.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint
                                || (isAppCache && SafePathGuard.IsExtensionForbiddenForAppCache(childPath))
                                || (applyFreshTempGrace && SafePathGuard.IsFreshTempFile(file.LastWriteTimeUtc, file.CreationTimeUtc, utcNow, 10)))
                            {
                                stats.SkippedCount++;
                                continue;
                            }

                            // Sizes are summed as long. Reading Length can throw for a file that
                            // vanished, and the catch below turns that into a skip.
                            stats.TotalBytes += file.Length;
                            stats.FileCount++;
                        }
                        catch
                        {
                            // Any error on one entry, such as access denied or a file removed
                            // mid-scan, counts as one skip, and the walk goes on with the next
                            // entry.
                            stats.SkippedCount++;
                        }
                    }
                }
                catch
                {
                    // A failure to enumerate a whole directory counts as a single skip, however
                    // many entries it held.
                    stats.SkippedCount++;
                }
            }

            return stats;
        }

        /// <summary>
        /// 判斷快取目錄之索引檔（index、data_0~3、index-dir/the-real-index）是否鎖定或路徑不安全；
        /// 無法確認安全時一律回傳 true（視為鎖定）。
        /// </summary>
        public static bool IsCacheIndexDirectoryLocked(string dirPath, string verifiedRoot)
        {
            // Missing inputs count as locked, so the caller skips the directory instead of
            // deleting from it.
            if (string.IsNullOrWhiteSpace(dirPath) || string.IsNullOrWhiteSpace(verifiedRoot)) return true;

            // Extended-length and UNC forms are refused before any normalization takes place.
            if (SafePathGuard.IsExtendedOrUncPath(dirPath) || SafePathGuard.IsExtendedOrUncPath(verifiedRoot)) return true;

            string directory = SafePathGuard.NormalizeFullPath(dirPath);
            string verified = SafePathGuard.NormalizeFullPath(verifiedRoot);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(verified)) return true;
            // The directory must lie under the verified root and outside the denied paths;
            // otherwise it counts as locked.
            if (!SafePathGuard.IsSubPathOf(directory, verified) || SafePathGuard.IsInHardDeniedPath(directory)) return true;

            // 1) 路徑階層中含 Reparse Point → 視為鎖定。
            if (SafePathGuard.HasReparsePointInHierarchy(directory)) return true;

            // 2) 頂層索引檔任一鎖定、無法存取或路徑不安全 → 視為鎖定。
            for (int i = 0; i < TopLevelCacheIndexSentinels.Length; i++)
            {
                // Each top-level sentinel is probed in turn, and the first locked, inaccessible or
                // unsafe result ends the check with true. Any other probe result lets the loop go
                // on to the next name.
                string topSentinel = Path.Combine(directory, TopLevelCacheIndexSentinels[i]);
                FileLockProbeResult topProbe = NativeMethods.ProbeFileUnlockedSafe(topSentinel, verified);
                if (topProbe == FileLockProbeResult.LockedOrInaccessible || topProbe == FileLockProbeResult.UnsafePath)
                {
                    return true;
                }
            }

            // 3) index-dir/the-real-index 之路徑驗證與鎖定探測。
            string idxDir = Path.Combine(directory, "index-dir");
            // Counts as present whether it exists as a directory, a file or a reparse point, so a
            // link or a plain file named index-dir is not passed over.
            bool idxDirExists = Directory.Exists(idxDir) || File.Exists(idxDir) || SafePathGuard.IsExistingReparsePoint(idxDir);
            if (idxDirExists)
            {
                // A reparse point at this name, a location outside the root, a denied path or a
                // reparse point higher up all make the directory count as locked.
                if (SafePathGuard.IsExistingReparsePoint(idxDir)
                    || !SafePathGuard.IsSubPathOf(idxDir, verified)
                    || SafePathGuard.IsInHardDeniedPath(idxDir)
                    || SafePathGuard.HasReparsePointInHierarchy(idxDir))
                {
                    return true;
                }

                string finalIndexDir;
                // index-dir is resolved to its final path and checked against the root again, and
                // the-real-index is probed through that resolved path.
                if (!NativeMethods.TryGetFinalDosPath(idxDir, true, out finalIndexDir)
                    || !SafePathGuard.IsSubPathOf(finalIndexDir, verified)
                    || SafePathGuard.IsInHardDeniedPath(finalIndexDir))
                {
                    return true;
                }

                string thePath = Path.Combine(finalIndexDir, "the-real-index");
                FileLockProbeResult theProbe = NativeMethods.ProbeFileUnlockedSafe(thePath, verified);
                if (theProbe == FileLockProbeResult.LockedOrInaccessible || theProbe == FileLockProbeResult.UnsafePath)
                {
                    return true;
                }
            }

            // Reached only when nothing was found locked or unsafe; a directory holding none of
            // the sentinel files also returns false.
            return false;
        }

        /// <summary>
        /// 瀏覽器快取或 DNS 成功清除後，於清理摘要顯示之網頁瀏覽提示。
        /// 開啟中略過（SkippedBecauseRunning）或未刪除任何檔案時回空字串，避免不實提示。
        /// </summary>
        public static string BuildPostCleanWebNavigationHint(IList<JunkCleanResult> results)
        {
            // A null or empty list yields an empty hint.
            if (results == null || results.Count == 0) return string.Empty;

            bool cleanedAny = false;
            for (int i = 0; i < results.Count; i++)
            {
                JunkCleanResult r = results[i];
                if (r == null || string.IsNullOrWhiteSpace(r.CategoryId)) continue;

                // The DNS result counts only when the flush worked, since FilesDeleted is set to 1
                // only in that case.
                if (string.Equals(r.CategoryId, "WindowsDnsCache", StringComparison.OrdinalIgnoreCase))
                {
                    if (r.Success && r.FilesDeleted > 0) { cleanedAny = true; break; }
                    continue;
                }

                // Only the four browser cache ids qualify; other app caches never produce the
                // hint.
                if (string.Equals(r.CategoryId, "ChromeCache", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.CategoryId, "EdgeCache", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.CategoryId, "FirefoxCache", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.CategoryId, "BraveCache", StringComparison.OrdinalIgnoreCase))
                {
                    // A browser result counts when it was not skipped as running and at least one
                    // file was deleted.
                    if (!r.SkippedBecauseRunning && r.FilesDeleted > 0) { cleanedAny = true; break; }
                }
            }

            // An empty string means no hint should be shown.
            if (!cleanedAny) return string.Empty;

            return "💡 網頁瀏覽小提醒：剛刷新 DNS 或清理瀏覽器快取後，若既有分頁首次開啟較慢，按 F5 重新整理或重開瀏覽器即可套用全新狀態。";
        }

        /// <summary>
        /// 安全刪除：檔案於實際清理時再經 SafePathGuard 邊界驗證，避免掃描與刪除之間被替換（TOCTOU 防護）。
        /// 應用程式快取類別另對重要檔案類型強制排除，並先處理快取索引檔；索引鎖定之目錄整個略過。
        /// 最後由深至淺移除空目錄。
        /// </summary>
        public static DirectoryCleanStats CleanDirectorySafe(string rootDir, bool isAppCache, bool applyFreshTempGrace, DateTime utcNow)
        {
            // Counts are cumulative. FilesSkipped also counts whole directories that were
            // rejected, locked or could not be listed, not only single files.
            DirectoryCleanStats stats = new DirectoryCleanStats();

            if (string.IsNullOrWhiteSpace(rootDir)) return stats;
            if (!Directory.Exists(rootDir)) return stats;

            string normalizedRootPath = SafePathGuard.NormalizeFullPath(rootDir);
            // A root that SafePathGuard refuses yields empty stats and no deletion.
            if (!SafePathGuard.CanSafelyCleanDirectory(normalizedRootPath)) return stats;

            // 取得根目錄之最終實體路徑，作為刪除時之驗證根。
            string verifiedRoot;
            // verifiedRoot is the resolved final path of the root and is handed to every delete
            // call, while the walk itself uses the normalized path. If resolving fails, nothing at
            // all is deleted.
            if (!NativeMethods.TryGetFinalDosPath(normalizedRootPath, true, out verifiedRoot)
                || SafePathGuard.IsInHardDeniedPath(verifiedRoot))
            {
                return stats;
            }

            Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
            // Collects each subdirectory that is queued, so it can be removed later once its files
            // are gone.
            List<string> dirsToCheckEmpty = new List<string>();
            stack.Push(new DirectoryInfo(normalizedRootPath));

            while (stack.Count > 0)
            {
                DirectoryInfo current = stack.Pop();
                string dirPath = current.FullName;

                // Stricter than scanning: the whole ancestor chain is also checked for reparse
                // points before the directory is touched.
                if (!SafePathGuard.IsSubPathOf(dirPath, normalizedRootPath)
                    || SafePathGuard.IsInHardDeniedPath(dirPath)
                    || SafePathGuard.IsReparsePoint(dirPath)
                    || SafePathGuard.HasReparsePointInHierarchy(dirPath))
                {
                    stats.FilesSkipped++;
                    continue;
                }

                // 快取目錄：先確認索引檔未鎖定，並依序刪除索引檔；失敗則整個目錄略過。
                if (isAppCache)
                {
                    // The index checks need a path under verifiedRoot. When the walked path is not
                    // under it as written, it is resolved to its final path and checked again, and
                    // the resolved form is used for the sentinel work.
                    string idxScanPath = dirPath;
                    if (!SafePathGuard.IsSubPathOf(idxScanPath, verifiedRoot))
                    {
                        string scanFinalDos;
                        if (!NativeMethods.TryGetFinalDosPath(dirPath, true, out scanFinalDos)
                            || !SafePathGuard.IsSubPathOf(scanFinalDos, verifiedRoot)
                            || SafePathGuard.IsInHardDeniedPath(scanFinalDos))
                        {
                            // An unresolvable path, or one that resolves outside the root, counts
                            // as a locked cache directory. Its files are left alone, and its
                            // subdirectories are never queued.
                            stats.FilesSkipped++;
                            stats.LockedCacheDirsSkipped++;
                            continue;
                        }
                        idxScanPath = scanFinalDos;
                    }

                    // A locked index skips the whole directory and everything below it, since the
                    // continue comes before any subdirectory is queued.
                    if (IsCacheIndexDirectoryLocked(idxScanPath, verifiedRoot))
                    {
                        stats.FilesSkipped++;
                        stats.LockedCacheDirsSkipped++;
                        continue;
                    }

                    bool lockedOrUnsafeIndex = false;
                    // Sentinels are deleted in array order before any other file in the directory
                    // is touched.
                    for (int idxOrder = 0; idxOrder < OrderedCacheInvalidationSentinels.Length; idxOrder++)
                    {
                        string candidate = Path.Combine(idxScanPath, OrderedCacheInvalidationSentinels[idxOrder]);
                        // Reparse points are included so that a link standing in a sentinel's
                        // place reaches the safety check instead of being treated as absent.
                        bool candidateExists = File.Exists(candidate) || SafePathGuard.IsExistingReparsePoint(candidate);
                        if (candidateExists)
                        {
                            // A sentinel that fails the safety check aborts the directory, so no
                            // later sentinel and no ordinary file in it is deleted.
                            if (!SafePathGuard.CanSafelyDeleteFileInVerifiedRoot(candidate, verifiedRoot, isAppCache, applyFreshTempGrace, utcNow))
                            {
                                lockedOrUnsafeIndex = true;
                                break;
                            }

                            // The size is read before the delete, because afterwards there is
                            // nothing to measure; an unreadable size counts as 0 bytes freed.
                            long candidateBytes = 0;
                            try
                            {
                                FileInfo candInfo = new FileInfo(candidate);
                                if (candInfo.Exists) candidateBytes = candInfo.Length;
                            }
                            catch { candidateBytes = 0; }

                            if (NativeMethods.TryDeleteFileVerified(candidate, verifiedRoot))
                            {
                                stats.BytesFreed += candidateBytes;
                                stats.FilesDeleted++;
                            }
                            else if (idxOrder <= 1 || File.Exists(candidate))
                            {
                                // Reached when the delete failed and the entry is one of the first
                                // two sentinels, or a data file that is still present. Example: a
                                // failed delete of data_2 whose file has nonetheless disappeared
                                // is ignored, while a failed delete of index always skips the
                                // directory.
                                lockedOrUnsafeIndex = true;
                                break;
                            }
                        }
                    }
                    if (lockedOrUnsafeIndex)
                    {
                        stats.FilesSkipped++;
                        stats.LockedCacheDirsSkipped++;
                        continue;
                    }
                }

                try
                {
                    // Handles only the files of this directory; subdirectories are queued
                    // afterwards, so a directory's files are always tried before anything below
                    // it.
                    foreach (FileInfo file in current.EnumerateFiles())
                    {
                        try
                        {
                            string fp = file.FullName;
                            // 重要檔案保護：Reparse Point、受保護副檔名等由 CanSafelyDeleteFileInVerifiedRoot 判定。
                            if (!SafePathGuard.CanSafelyDeleteFileInVerifiedRoot(fp, normalizedRootPath, isAppCache, applyFreshTempGrace, utcNow))
                            {
                                stats.FilesSkipped++;
                                continue;
                            }

                            // Length is read before the delete. If reading it throws, the catch
                            // counts a skip and no delete is attempted.
                            long fileSize = file.Length;
                            if (NativeMethods.TryDeleteFileVerified(fp, verifiedRoot))
                            {
                                stats.BytesFreed += fileSize;
                                stats.FilesDeleted++;
                            }
                            else
                            {
                                // A refused or failed delete counts as a skip, and its bytes are
                                // not added.
                                stats.FilesSkipped++;
                            }
                        }
                        catch
                        {
                            stats.FilesSkipped++;
                        }
                    }
                }
                catch
                {
                    // A failure to list this directory's files counts as one skip; its
                    // subdirectories are still enumerated below.
                    stats.FilesSkipped++;
                }

                try
                {
                    foreach (DirectoryInfo subDir in current.EnumerateDirectories())
                    {
                        try
                        {
                            string cp = subDir.FullName;
                            // Both the attribute flag and SafePathGuard.IsReparsePoint must clear
                            // a subdirectory before it is queued, together with the root and
                            // denied-path checks.
                            if ((subDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint
                                || SafePathGuard.IsReparsePoint(cp)
                                || !SafePathGuard.IsSubPathOf(cp, normalizedRootPath)
                                || SafePathGuard.IsInHardDeniedPath(cp))
                            {
                                stats.FilesSkipped++;
                                continue;
                            }

                            stack.Push(subDir);
                            // Only queued subdirectories become candidates for empty-directory
                            // removal, so the root itself is never removed.
                            dirsToCheckEmpty.Add(cp);
                        }
                        catch
                        {
                            stats.FilesSkipped++;
                        }
                    }
                }
                catch
                {
                    stats.FilesSkipped++;
                }
            }

            // 深層優先之空目錄以安全方式移除。
            dirsToCheckEmpty.Sort((a, b) => b.Length.CompareTo(a.Length));

            for (int i = 0; i < dirsToCheckEmpty.Count; i++)
            {
                try
                {
                    string checkDir = dirsToCheckEmpty[i];
                    // The safety checks are repeated here because the tree may have changed since
                    // it was walked.
                    if (Directory.Exists(checkDir)
                        && SafePathGuard.IsSubPathOf(checkDir, normalizedRootPath)
                        && !SafePathGuard.IsInHardDeniedPath(checkDir)
                        && !SafePathGuard.IsReparsePoint(checkDir)
                        && !SafePathGuard.HasReparsePointInHierarchy(checkDir))
                    {
                        bool hasEntries = false;
                        // Stops at the first entry found; a directory holding any file or
                        // subdirectory is kept.
                        foreach (string entry in Directory.EnumerateFileSystemEntries(checkDir))
                        {
                            if (entry != null) { hasEntries = true; break; }
                        }

                        if (!hasEntries)
                        {
                            // Under the grace rule, an empty directory whose own timestamps count
                            // as fresh is kept, with the same window argument of 10 used for
                            // files.
                            if (applyFreshTempGrace
                                && SafePathGuard.IsFreshTempFile(Directory.GetLastWriteTimeUtc(checkDir), Directory.GetCreationTimeUtc(checkDir), utcNow, 10))
                            {
                                continue;
                            }

                            // A non-recursive delete fails if something appeared inside in the
                            // meantime, and the empty catch below ignores that and any other error
                            // for this directory.
                            Directory.Delete(checkDir, false);
                        }
                    }
                }
                catch { }
            }

            // Stats cover files and sentinels only; removed empty directories are not counted.
            return stats;
        }

        /// <summary>
        /// 以 ServiceController 停止 Windows Update 服務，
        /// 避免於刪除下載快取期間重建檔案造成不完整清理。
        /// </summary>
        private static bool TryStopWindowsUpdateService()
        {
            try
            {
                // wuauserv is the service name of Windows Update, and the controller is disposed
                // when the block ends.
                using (ServiceController sc = new ServiceController("wuauserv"))
                {
                    // Only a running or starting service is stopped. Any other state falls through
                    // to false, so the caller will not restart a service it did not stop.
                    if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                    {
                        sc.Stop();
                        try
                        {
                            // Waits up to 15 seconds. A timeout is swallowed and the method still
                            // returns true, so the caller still restarts the service after
                            // cleaning.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                            // Stop 已送出；15 秒內未觀察到 STOPPED 狀態仍繼續清理。
                        }
                        return true;
                    }
                }
            }
            catch
            {
                // 權限不足或服務不存在時回傳 false，後續仍逐檔略過鎖定檔案。
            }
            // False also covers an exception, for example missing rights or no such service.
            return false;
        }

        /// <summary>
        /// 清理完成後重新啟動由本程式停止之 Windows Update 服務。
        /// </summary>
        private static void TryRestartWindowsUpdateService()
        {
            try
            {
                using (ServiceController sc = new ServiceController("wuauserv"))
                {
                    // If the stop is still in progress, it waits up to 10 seconds before deciding.
                    if (sc.Status == ServiceControllerStatus.StopPending)
                    {
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                        catch (System.ServiceProcess.TimeoutException) { }
                        // Refresh reloads the status that ServiceController holds; without it the
                        // check below would still see the StopPending value read earlier.
                        sc.Refresh();
                    }
                    // Started only from Stopped, so a service still stopping after the wait is
                    // left as it is. Any exception, including a start timeout, is swallowed.
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 僅收錄白名單分類（每類別皆明確指定目錄路徑）。
        /// 不動用 Documents / Desktop / Downloads 等個人資料夾，也不觸碰 IndexedDB / Local Storage / Cookies 等瀏覽器資料庫。
        /// </summary>
        private static List<CategoryDefinition> BuildAllowlistedDefinitions()
        {
            List<CategoryDefinition> categories = new List<CategoryDefinition>();

            // Any of these folders may come back empty, and every path built from one of them sits
            // behind an emptiness check.
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // 1) User Temp（使用者暫存檔與當機傾印）：%LOCALAPPDATA%\Temp、%TEMP%、%LOCALAPPDATA%\CrashDumps
            CategoryDefinition userTemp = new CategoryDefinition
            {
                Id = "UserTemp",
                Title = "使用者暫存檔與程式當機傾印 (User Temp)",
                Description = "應用程式安裝、運作暫存檔與本帳號下的程式當機傾印檔。",
                SafetyNote = "自動保護 10 分鐘內新建立的暫存檔，不影響正在執行的軟體。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = false,
                ApplyFreshTempGrace = true
            };
            // The trailing backslash is trimmed so the string comparison with the process temp
            // path below is not thrown off by a separator.
            string normalizedUserTemp = !string.IsNullOrEmpty(localApp)
                ? SafePathGuard.NormalizeFullPath(Path.Combine(localApp, "Temp")).TrimEnd('\\')
                : string.Empty;
            if (!string.IsNullOrEmpty(normalizedUserTemp) && !SafePathGuard.IsInHardDeniedPath(normalizedUserTemp))
            {
                userTemp.Paths.Add(normalizedUserTemp);
            }

            // 行程之 Temp 路徑（%TMP% / %TEMP%），僅在資料夾名稱為 Temp/TMP 且不同於上者時加入。
            string processTemp;
            try
            {
                // GetTempPath returns a path that ends in a separator, hence the trim before
                // comparing and taking the folder name.
                processTemp = SafePathGuard.NormalizeFullPath(Path.GetTempPath()).TrimEnd('\\');
                if (!string.IsNullOrEmpty(processTemp)
                    && !string.Equals(processTemp, normalizedUserTemp, StringComparison.OrdinalIgnoreCase))
                {
                    // The process temp path is added only when its last folder is literally Temp
                    // or TMP; for example D:\Work\Scratch would be ignored.
                    string folderName = Path.GetFileName(processTemp);
                    if (string.Equals(folderName, "Temp", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(folderName, "TMP", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!SafePathGuard.IsInHardDeniedPath(processTemp))
                        {
                            userTemp.Paths.Add(processTemp);
                        }
                    }
                }
            }
            catch { }
            if (!string.IsNullOrEmpty(localApp))
            {
                // Added without an existence check; both the scan and the clean return empty stats
                // for a directory that does not exist.
                userTemp.Paths.Add(Path.Combine(localApp, "CrashDumps"));
            }
            categories.Add(userTemp);

            // 2) Windows 系統暫存檔：C:\Windows\Temp
            CategoryDefinition winTemp = new CategoryDefinition
            {
                Id = "WindowsTemp",
                Title = "Windows 系統暫存檔",
                Description = "Windows 系統服務與更新留下的暫存檔案。",
                SafetyNote = "自動保護 10 分鐘內新檔案與正在使用中的系統鎖定檔。",
                DefaultSelected = true,
                RequiresAdmin = true,
                IsAppCache = false,
                ApplyFreshTempGrace = true
            };
            if (!string.IsNullOrEmpty(windowsDir))
            {
                // Cleaning this path is marked RequiresAdmin; without the right, the files that
                // cannot be deleted end up as skips.
                winTemp.Paths.Add(Path.Combine(windowsDir, "Temp"));
            }
            categories.Add(winTemp);

            // 3) Windows Error Reporting 與 Minidump：C:\ProgramData\Microsoft\Windows\WER、C:\Windows\Minidump
            CategoryDefinition werDumps = new CategoryDefinition
            {
                Id = "WerAndDumps",
                Title = "Windows 系統錯誤回報與核心傾印檔",
                Description = "系統或驅動當機後留下的錯誤報告（WER）與核心 Minidump 紀錄。",
                SafetyNote = "僅清除系統歷史錯誤回報，不影響系統功能與個人資料。",
                DefaultSelected = true,
                RequiresAdmin = true,
                IsAppCache = false,
                ApplyFreshTempGrace = false
            };
            if (!string.IsNullOrEmpty(commonAppData))
            {
                // Only the archive and queue folders are listed, not the WER folder as a whole.
                werDumps.Paths.Add(Path.Combine(commonAppData, "Microsoft\\Windows\\WER\\ReportArchive"));
                werDumps.Paths.Add(Path.Combine(commonAppData, "Microsoft\\Windows\\WER\\ReportQueue"));
            }
            if (!string.IsNullOrEmpty(windowsDir))
            {
                werDumps.Paths.Add(Path.Combine(windowsDir, "Minidump"));
            }
            categories.Add(werDumps);

            // 4) 瀏覽器快取區：僅 Cache / Code Cache / GPUCache，瀏覽器開啟中略過。
            CategoryDefinition chromeCacheDef = new CategoryDefinition
            {
                Id = "ChromeCache",
                Title = "Google Chrome 網頁與腳本快取 (含 Code Cache / GPUCache)",
                Description = "Chrome 瀏覽網頁時暫存的圖片、預編譯 JavaScript (Code Cache) 與 GPU 渲染快取。",
                SafetyNote = "100% 完整保留書籤、儲存密碼與常用網站登入狀態（Cookies）；若 Chrome 開啟中將安全略過以防畫面錯亂。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "chrome" },
                GuardDisplayName = "Google Chrome"
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                // Paths are added per existing profile, so the list stays empty when the browser's
                // data root is absent.
                AddChromiumCachePaths(chromeCacheDef.Paths, Path.Combine(localApp, "Google\\Chrome\\User Data"));
            }
            categories.Add(chromeCacheDef);

            CategoryDefinition edgeCacheDef = new CategoryDefinition
            {
                Id = "EdgeCache",
                Title = "Microsoft Edge 網頁與腳本快取 (含 Code Cache / GPUCache)",
                Description = "Edge 瀏覽網頁時暫存的圖片、預編譯 JavaScript (Code Cache) 與 GPU 渲染快取。",
                SafetyNote = "100% 完整保留書籤、儲存密碼與常用網站登入狀態（Cookies）；若 Edge 或背景 WebView2 元件執行中將自動略過以防畫面錯亂。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "msedge", "msedgewebview2" },
                GuardDisplayName = "Microsoft Edge"
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                AddChromiumCachePaths(edgeCacheDef.Paths, Path.Combine(localApp, "Microsoft\\Edge\\User Data"));
            }
            categories.Add(edgeCacheDef);

            // Mozilla Firefox 純快取（每個 profile 的 cache2 與 jumpListCache）；Firefox 執行中略過。
            CategoryDefinition firefoxCacheDef = new CategoryDefinition
            {
                Id = "FirefoxCache",
                Title = "Firefox 瀏覽器純快取",
                Description = "Firefox 瀏覽網頁時暫存的純快取資料（cache2 與 jumpListCache）。",
                SafetyNote = "不清除書籤、密碼、登入狀態與設定檔；偵測到 Firefox 開啟中將自動略過，避免網頁畫面錯亂。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "firefox" },
                GuardDisplayName = "Firefox"
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                AddFirefoxCachePaths(firefoxCacheDef.Paths, Path.Combine(localApp, "Mozilla\\Firefox\\Profiles"));
            }
            categories.Add(firefoxCacheDef);

            // Brave 瀏覽器純快取（Chromium 內核 User Data 路徑）；瀏覽器開啟中略過。
            CategoryDefinition braveCacheDef = new CategoryDefinition
            {
                Id = "BraveCache",
                Title = "Brave 瀏覽器純快取",
                Description = "Brave 瀏覽網頁時暫存的圖片、程式碼與顯卡加速快取。",
                SafetyNote = "不清除書籤、密碼、登入狀態與擴充功能；偵測到 Brave 開啟中將自動略過，避免網頁畫面錯亂。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "brave" },
                GuardDisplayName = "Brave"
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                AddChromiumCachePaths(braveCacheDef.Paths, Path.Combine(localApp, "BraveSoftware\\Brave-Browser\\User Data"));
            }
            categories.Add(braveCacheDef);

            // LINE 電腦版 Cache 目錄。
            CategoryDefinition lineCacheDef = new CategoryDefinition
            {
                Id = "LineCache",
                Title = "LINE 電腦版暫存圖片快取",
                Description = "LINE 電腦版預覽圖片與貼圖時產生的暫存快取（Cache 目錄）。",
                SafetyNote = "不觸碰聊天記錄資料庫（.db/.sqlite）與帳號登入資料。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                lineCacheDef.Paths.Add(Path.Combine(localApp, "LINE\\Cache"));
            }
            categories.Add(lineCacheDef);

            // Discord 純快取；Discord 執行中略過。
            CategoryDefinition discordCacheDef = new CategoryDefinition
            {
                Id = "DiscordCache",
                Title = "Discord 語音軟體純快取",
                Description = "Discord 載入圖片預覽、影片縮圖與介面程式碼時產生的暫存快取。",
                SafetyNote = "不觸碰登入資訊、IndexedDB 與個人設定；偵測到 Discord 開啟中將自動略過，避免介面缺圖。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "Discord" },
                GuardDisplayName = "Discord"
            };
            if (!string.IsNullOrEmpty(roamApp))
            {
                // Only cache subfolders that already exist under this roaming root are added.
                AddPureElectronCachePaths(discordCacheDef.Paths, Path.Combine(roamApp, "discord"));
            }
            categories.Add(discordCacheDef);

            // Microsoft Teams 純快取（傳統版 %APPDATA%\Microsoft\Teams 與新版 MSTeams 套件）；Teams 執行中略過。
            CategoryDefinition teamsCacheDef = new CategoryDefinition
            {
                Id = "TeamsCache",
                Title = "Microsoft Teams 會議軟體純快取",
                Description = "Teams 桌面版（傳統版與新版）載入頭像、貼圖與網頁介面的暫存圖片與程式碼快取。",
                SafetyNote = "不觸碰登入憑證、個人設定與本機資料庫；偵測到 Teams 開啟中將自動略過，避免會議介面異常。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false,
                GuardProcessNames = new[] { "ms-teams", "Teams" },
                GuardDisplayName = "Microsoft Teams"
            };
            if (!string.IsNullOrEmpty(roamApp))
            {
                // Two layouts feed the same category: an app folder under roaming data and a
                // packaged folder under local data.
                AddPureElectronCachePaths(teamsCacheDef.Paths, Path.Combine(roamApp, "Microsoft\\Teams"));
            }
            if (!string.IsNullOrEmpty(localApp))
            {
                AddChromiumCachePaths(teamsCacheDef.Paths, Path.Combine(localApp, "Packages\\MSTeams_8wekyb3d8bbwe\\LocalCache\\MSTeams\\EBWebView"));
            }
            categories.Add(teamsCacheDef);

            // DirectX / NVIDIA / AMD 著色器快取（僅加入已存在之目錄）。
            CategoryDefinition shaderCacheDef = new CategoryDefinition
            {
                Id = "DirectXShaderCache",
                Title = "DirectX / 顯卡著色器暫存快取",
                Description = "Windows DirectX 與 NVIDIA / AMD 顯示卡預編譯產生的可再生著色器快取。",
                SafetyNote = "僅清理可自動重建之圖形著色器暫存並自動略過使用中檔案，不影響遊戲存檔與驅動設定。",
                DefaultSelected = true,
                RequiresAdmin = false,
                IsAppCache = true,
                ApplyFreshTempGrace = false
            };
            if (!string.IsNullOrEmpty(localApp))
            {
                // Each shader folder is added only if it exists, so a machine without a given
                // driver adds nothing for it.
                AddExistingDirectory(shaderCacheDef.Paths, Path.Combine(localApp, "D3DSCache"));
                AddExistingDirectory(shaderCacheDef.Paths, Path.Combine(localApp, "NVIDIA\\DXCache"));
                AddExistingDirectory(shaderCacheDef.Paths, Path.Combine(localApp, "NVIDIA\\GLCache"));
                AddExistingDirectory(shaderCacheDef.Paths, Path.Combine(localApp, "AMD\\DxCache"));
                AddExistingDirectory(shaderCacheDef.Paths, Path.Combine(localApp, "AMD\\GLCache"));
            }
            categories.Add(shaderCacheDef);

            // 5) Windows Update 下載快取：C:\Windows\SoftwareDistribution\Download（預設不勾選）
            CategoryDefinition winUpdate = new CategoryDefinition
            {
                Id = "WindowsUpdateCache",
                Title = "Windows Update 下載安裝快取",
                Description = "已完成安裝的 Windows 更新下載暫存檔（SoftwareDistribution\\Download）。",
                SafetyNote = "預設不勾選；僅清除下載快取，不影響已安裝的系統更新。",
                DefaultSelected = false,
                RequiresAdmin = true,
                IsAppCache = false,
                ApplyFreshTempGrace = false
            };
            if (!string.IsNullOrEmpty(windowsDir))
            {
                // Cleaning this folder is the case that stops and restarts the update service in
                // CleanByCategoryIds.
                winUpdate.Paths.Add(Path.Combine(windowsDir, "SoftwareDistribution\\Download"));
            }
            categories.Add(winUpdate);

            // 6) 資源回收筒（預設不勾選，以防誤刪尚未還原之檔案）
            CategoryDefinition recycleBin = new CategoryDefinition
            {
                Id = "RecycleBin",
                Title = "資源回收筒",
                Description = "您先前刪除並移至資源回收筒的檔案。",
                SafetyNote = "為防誤刪您想救回的檔案，此項預設「不勾選」，請確認後再自行勾選。",
                DefaultSelected = false,
                RequiresAdmin = false,
                IsAppCache = false,
                ApplyFreshTempGrace = false,
                IsRecycleBin = true
            };
            // No paths are added; the recycle bin is reached only through NativeMethods by way of
            // its flag.
            categories.Add(recycleBin);

            // 7) Windows DNS 快取刷新（預設不勾選）
            CategoryDefinition dnsCacheDef = new CategoryDefinition
            {
                Id = "WindowsDnsCache",
                Title = "Windows 網域名稱解析快取 (DNS Cache)",
                Description = "本機暫存的網域名稱解析快取記錄，僅在特定網站打不開或網路異常時建議勾選刷新。",
                SafetyNote = "預設不勾選（避免干擾開啟中瀏覽器的既有連線池）；刷新後若開啟中網頁載入較慢，重新整理或重開瀏覽器即可套用。",
                DefaultSelected = false,
                RequiresAdmin = false,
                IsAppCache = false,
                ApplyFreshTempGrace = false,
                IsDnsCache = true
            };
            // No paths either; FlushDnsCache is the whole action for this category.
            categories.Add(dnsCacheDef);

            return categories;
        }

        /// <summary>
        /// 加入各 Firefox profile 下已存在之 cache2 與 jumpListCache 目錄。
        /// </summary>
        private static void AddFirefoxCachePaths(List<string> paths, string profilesRoot)
        {
            // A missing profiles root adds nothing.
            if (string.IsNullOrEmpty(profilesRoot) || !Directory.Exists(profilesRoot)) return;

            try
            {
                // Every subdirectory of the profiles root is treated as a profile, and each of the
                // two cache folders is added only if it exists.
                string[] profileDirs = Directory.GetDirectories(profilesRoot);
                for (int i = 0; i < profileDirs.Length; i++)
                {
                    string cache2 = Path.Combine(profileDirs[i], "cache2");
                    if (Directory.Exists(cache2)) paths.Add(cache2);

                    string jumpListCache = Path.Combine(profileDirs[i], "jumpListCache");
                    if (Directory.Exists(jumpListCache)) paths.Add(jumpListCache);
                }
            }
            catch { }
        }

        /// <summary>
        /// 目錄存在時才加入路徑清單。
        /// </summary>
        private static void AddExistingDirectory(List<string> paths, string dirPath)
        {
            // Null lists and empty paths are ignored, and a failing existence probe is swallowed,
            // so building definitions cannot throw from here.
            if (paths == null || string.IsNullOrEmpty(dirPath)) return;
            try
            {
                if (Directory.Exists(dirPath)) paths.Add(dirPath);
            }
            catch { }
        }

        /// <summary>
        /// 加入 Electron 應用程式根目錄下之 Cache（優先 Cache\Cache_Data）、Code Cache 與 GPUCache。
        /// </summary>
        private static void AddPureElectronCachePaths(List<string> paths, string appRoot)
        {
            // A missing app root adds nothing.
            if (paths == null || string.IsNullOrEmpty(appRoot) || !Directory.Exists(appRoot)) return;

            try
            {
                string chromiumCache = Path.Combine(appRoot, "Cache\\Cache_Data");
                string cacheDir = Path.Combine(appRoot, "Cache");
                string codeCacheDir = Path.Combine(appRoot, "Code Cache");
                string gpuCacheDir = Path.Combine(appRoot, "GPUCache");

                // Cache\Cache_Data is preferred over Cache, and never both are added, so the same
                // files are not counted or cleaned twice.
                if (Directory.Exists(chromiumCache))
                {
                    paths.Add(chromiumCache);
                }
                else if (Directory.Exists(cacheDir))
                {
                    paths.Add(cacheDir);
                }

                if (Directory.Exists(codeCacheDir)) paths.Add(codeCacheDir);
                if (Directory.Exists(gpuCacheDir)) paths.Add(gpuCacheDir);
            }
            catch { }
        }

        /// <summary>
        /// 加入 Chromium 內核瀏覽器各 profile（Default、Profile N）之快取路徑：
        /// 優先 Cache\Cache_Data，否則 Cache；另加 Code Cache 與 GPUCache。
        /// </summary>
        private static void AddChromiumCachePaths(List<string> paths, string userDataRoot)
        {
            if (string.IsNullOrEmpty(userDataRoot) || !Directory.Exists(userDataRoot)) return;

            try
            {
                string[] profileDirs = Directory.GetDirectories(userDataRoot);
                for (int i = 0; i < profileDirs.Length; i++)
                {
                    string profileName = Path.GetFileName(profileDirs[i]);
                    // Only Default and "Profile N" folders count as profiles; other folders in the
                    // data root are ignored.
                    if (string.Equals(profileName, "Default", StringComparison.OrdinalIgnoreCase) || profileName.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                    {
                        string cacheData = Path.Combine(profileDirs[i], "Cache\\Cache_Data");
                        string cacheDir = Path.Combine(profileDirs[i], "Cache");
                        string codeCacheDir = Path.Combine(profileDirs[i], "Code Cache");
                        string gpuCacheDir = Path.Combine(profileDirs[i], "GPUCache");

                        // Same choice as for app roots: the inner Cache_Data folder wins over its
                        // parent Cache when it exists.
                        if (Directory.Exists(cacheData))
                        {
                            paths.Add(cacheData);
                        }
                        else if (Directory.Exists(cacheDir))
                        {
                            paths.Add(cacheDir);
                        }
                        if (Directory.Exists(codeCacheDir)) paths.Add(codeCacheDir);
                        if (Directory.Exists(gpuCacheDir)) paths.Add(gpuCacheDir);
                    }
                }
            }
            catch { }
        }
    }
}
