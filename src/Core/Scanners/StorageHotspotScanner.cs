/*
 * Measures, read-only, how much space a fixed set of system files, the update download cache, app
 * data folders and personal folders take, and separately lists the largest personal files. Scan
 * builds a list of HotspotSpec entries and then takes them in order. Single files are read with
 * TryGetSingleFileLength. Folders go through MeasureDirectoryBounded under a time budget shared by
 * the whole call, and sizes already computed for junk categories are reused or used as a floor.
 * ScanLargeUserFiles collects unique personal roots through AddUniqueRoot and NormalizeRootPath
 * and hands them to ScanLargeFilesInRoots, which splits its own time and entry budget across them.
 * Both walks rely on ShouldSkipEntry to leave out links, mount points and cloud files that would
 * need a recall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    /// <summary>
    /// StorageHotspotScanner: 掃描常佔用大量空間、也最容易被誤解成『可以刪掉』的系統大檔與個人資料夾。
    ///
    /// 設計原則：
    /// - 唯讀掃描：只用 FileInfo.Length / 有界的目錄遞迴大小統計，絕不刪除、移動、改名、寫入任何東西。
    /// - 檔案或資料夾不存在、不可存取 → 整項略過（絕不顯示偽造的 0 GB）。
    /// - 個人資料夾（桌面／下載／影片／LINE／Chrome／Edge）一律以 badge / guidance 標註為「個人資料夾 — 僅供檢視」，
    ///   讓使用者知道有哪些空間，但絕不替他們刪除。
    /// - 系統大檔（hiberfil.sys / pagefile.sys / Windows.old）只解釋成因，Windows.old 則交給系統的磁碟清理。
    /// - Windows Update 下載安裝快取直接重複使用 JunkScanner 已算好的數字（避免兩個功能各算一次＋跟清理結果對不起來）。
    ///
    /// 效能：整支掃描硬性限制（約 1.2 秒）＋每個資料夾自己的時間預算（依剩餘總預算分配）。
    /// </summary>
    public static class StorageHotspotScanner
    {
        /// <summary>整支掃描硬性時間上限（毫秒）。總預算見底後，剩下的資料夾會以 0 回報並標記成已截斷。</summary>
        public const int TotalBudgetMs = 1200;

        /// <summary>單一資料夾的時間預算上限（毫秒）。實際值取此上限與「剩餘總預算 / 待掃資料夾數」的較小者。</summary>
        public const int PerFolderBudgetMs = 220;

        /// <summary>單一資料夾允許檢視的最大項目數（檔案＋目錄）。防止極端深樹／超大磁碟槽把迴圈拖太久。</summary>
        public const int MaxEntriesPerFolder = 40000;

        // ====== 大型檔案掃描專用的預算與門檻 ======
        public const int LargeFileTotalBudgetMs = 600;
        /// <summary>
        /// Per-call entry cap for ScanLargeFilesInRoots, passed by ScanLargeUserFiles together with
        /// LargeFileTotalBudgetMs. Both are split across the roots, so three roots start at 600 / 3
        /// = 200 ms and 20000 / 3 = 6666 entries each.
        /// </summary>
        public const int LargeFileMaxEntries = 20000;
        /// <summary>
        /// Default lower bound on file size when ScanLargeUserFiles gets a non-positive minimum: 50
        /// × 1024 × 1024 = 52,428,800 bytes (50 MiB). The L suffixes keep the product in long
        /// arithmetic.
        /// </summary>
        public const long DefaultLargeFileMinBytes = 50L * 1024L * 1024L;

        /// <summary>
        /// Start of the guidance text for personal folders that sit off the system drive. The
        /// on-drive variants spell out the same wording inline and add advice specific to the
        /// folder.
        /// </summary>
        public const string UserFolderDisclaimer = "個人資料夾 — 僅供檢視，本軟體絕不自動刪除";

        // ====== 重解析點標籤 ======
        // 只認「精確的已知碼」，不信任任何自訂 ReparsePoint 位元旗標設計。
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003u;
        /// <summary>
        /// ShouldSkipEntry always skips this tag and IO_REPARSE_TAG_MOUNT_POINT, so a walk never
        /// follows a link into another folder or volume and counts those bytes a second time.
        /// </summary>
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000Cu;
        /// <summary>
        /// Together with the masked cloud comparison, this is the only reparse tag ShouldSkipEntry
        /// lets through; every other tag causes the entry to be skipped.
        /// </summary>
        private const uint IO_REPARSE_TAG_ONEDRIVE = 0x80000021u;
        /// <summary>
        /// The mask clears bits 12 to 15 of a tag, so any tag that differs from
        /// IO_REPARSE_TAG_CLOUD only in that nibble counts as the cloud family. For example,
        /// 0x9000F01A &amp; 0xFFFF0FFF gives 0x9000001A.
        /// </summary>
        private const uint IO_REPARSE_TAG_CLOUD_MASK = 0xFFFF0FFFu;
        private const uint IO_REPARSE_TAG_CLOUD = 0x9000001Au;

        // RecallOnOpen / RecallOnDataAccess。
        private const uint FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000u;
        /// <summary>
        /// Raw attribute bits that have no FileAttributes member; they are tested against the uint
        /// cast of the attributes. An entry carrying either bit is skipped before its reparse tag
        /// is looked at.
        /// </summary>
        private const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000u;

        /// <summary>依屬性與重解析標籤判斷是否略過此項目（離線／需回呼的雲端檔、掛載點、符號連結、無法辨識的重解析點）。</summary>
        private static bool ShouldSkipEntry(string fullPath, FileAttributes attrs)
        {
            // Cast once so the bits without a FileAttributes member can be tested with plain
            // masks.
            uint a = (uint)attrs;
            // Offline and recall flags are tested first, so a cloud-tagged entry is accepted only
            // when none of them is set.
            if ((attrs & FileAttributes.Offline) != 0 ||
                (a & FILE_ATTRIBUTE_RECALL_ON_OPEN) != 0 ||
                (a & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0)
            {
                return true;
            }
            // Only reparse points cost a native tag lookup; ordinary files and folders fall
            // through to false.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
            {
                uint tag;
                // When TryGetReparseTag reports failure, the entry is treated like an unrecognised
                // reparse point.
                if (!NativeMethods.TryGetReparseTag(fullPath, out tag))
                {
                    return true; // fail-closed
                }
                if (tag == IO_REPARSE_TAG_MOUNT_POINT || tag == IO_REPARSE_TAG_SYMLINK)
                {
                    return true;
                }
                // For accepted cloud-family or OneDrive tags the entry is measured like a normal
                // file or folder, because the recall flags were already found clear above.
                bool cloudOk = (tag & IO_REPARSE_TAG_CLOUD_MASK) == IO_REPARSE_TAG_CLOUD
                               || tag == IO_REPARSE_TAG_ONEDRIVE;
                if (!cloudOk)
                {
                    return true;
                }
            }
            // Reached for ordinary entries and for accepted cloud-family reparse points.
            return false;
        }

        /// <summary>判斷路徑是否位於系統碟；無法判斷時一律視為位於系統碟。</summary>
        private static bool IsOnSystemDrive(string path, string sysRoot)
        {
            try
            {
                // Only the roots are compared. For example, D:\Users\me\Downloads has root D:\ and
                // is off a system root of C:\, and a UNC root such as \\server\share never matches
                // a drive root.
                string root = Path.GetPathRoot(path);
                // A relative path has an empty root, and a blank system root can't be compared.
                // Both cases count as on the system drive, which keeps the plain label and advice.
                if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(sysRoot))
                {
                    return true;
                }
                // Trailing separators are trimmed on both sides and case is ignored, so "c:\" and
                // "C:" match.
                return string.Equals(root.TrimEnd('\\'), sysRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // GetPathRoot throws on malformed paths under .NET Framework; that case also
                // counts as on the system drive.
                return true;
            }
        }

        /// <summary>
        /// Static description of one hotspot row. Scan copies its display fields into a
        /// StorageHotspotItem and uses the rest only to choose how the size is measured.
        /// </summary>
        private class HotspotSpec
        {
            /// <summary>
            /// The Id also drives the special cases in Scan. "WindowsUpdateDownload" reuses a
            /// cached size, and ChromeData, EdgeData and LineData take a cached cache size as a
            /// floor.
            /// </summary>
            public string Id;
            public string Label;
            public string Path;
            /// <summary>
            /// One of "SystemFile", "Cleanable" or "UserFolder" in the specs that Scan builds.
            /// </summary>
            public string Category;
            public string BadgeText;
            public string GuidanceText;
            /// <summary>
            /// Copied straight to the item; false for the three system entries.
            /// </summary>
            public bool CanOpenFolder;
            /// <summary>
            /// True sends the path to TryGetSingleFileLength and keeps it out of the budget count;
            /// false means a bounded directory walk.
            /// </summary>
            public bool IsSingleFile;
        }

        /// <summary>
        /// With no junk categories nothing is cached, so the update download folder is walked like
        /// any other folder and no cache floors apply.
        /// </summary>
        public static List<StorageHotspotItem> Scan()
        {
            return Scan(null);
        }

        /// <summary>
        /// Returns one item per hotspot that exists, sorted largest first. The list is empty when
        /// none of the paths exist.
        /// </summary>
        public static List<StorageHotspotItem> Scan(IList<JunkCategory> junkCategories)
        {
            List<StorageHotspotItem> results = new List<StorageHotspotItem>();
            // Times the whole call against TotalBudgetMs, including the time spent on single files
            // and on counting pending folders.
            Stopwatch stopWatch = Stopwatch.StartNew();

            // Sizes keyed by junk category Id, compared case-insensitively. A later category with
            // the same Id overwrites an earlier one, and null entries or blank Ids are ignored.
            Dictionary<string, long> cachedBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (junkCategories != null)
            {
                for (int i = 0; i < junkCategories.Count; i++)
                {
                    JunkCategory cat = junkCategories[i];
                    if (cat != null && !string.IsNullOrWhiteSpace(cat.Id))
                    {
                        cachedBytes[cat.Id] = cat.EstimatedBytes;
                    }
                }
            }

            // The Windows folder, and the system root taken from it, anchor the system-file paths
            // and the system-drive test. A blank result falls back to C:\Windows and C:\.
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windowsDir))
            {
                windowsDir = @"C:\Windows";
            }
            string systemRoot = Path.GetPathRoot(windowsDir);
            if (string.IsNullOrWhiteSpace(systemRoot))
            {
                systemRoot = @"C:\";
            }

            // Either value may be blank. A blank LocalApplicationData drops the LINE, Chrome and
            // Edge entries; a blank profile only matters where a known folder can't be resolved.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Order matters here. Folders earlier in this list get their share of the time budget
            // first, and the last ones are the first to be reported as 0 when it runs out.
            var specs = new List<HotspotSpec>();

            // --- 系統大檔（只解釋，絕不提供清理動作） ---
            specs.Add(new HotspotSpec
            {
                Id = "Hiberfil",
                Label = "Windows 休眠系統檔 (hiberfil.sys)",
                Path = Path.Combine(systemRoot, "hiberfil.sys"),
                Category = "SystemFile",
                BadgeText = "系統保留檔",
                GuidanceText = "Windows 休眠與快速啟動專用系統檔，若不需要休眠功能可由進階使用者透過系統指令釋放。",
                CanOpenFolder = false,
                IsSingleFile = true
            });
            specs.Add(new HotspotSpec
            {
                Id = "Pagefile",
                Label = "Windows 虛擬記憶體分頁檔 (pagefile.sys)",
                Path = Path.Combine(systemRoot, "pagefile.sys"),
                Category = "SystemFile",
                BadgeText = "系統保留檔",
                GuidanceText = "Windows 系統記憶體緩衝專用檔，由作業系統自動管理，切勿手動刪除。",
                CanOpenFolder = false,
                IsSingleFile = true
            });
            // Windows.old is the only system entry that is a folder, so it goes through the
            // bounded walk and draws on the shared budget.
            specs.Add(new HotspotSpec
            {
                Id = "WindowsOld",
                Label = "舊版 Windows 升級殘留 (Windows.old)",
                Path = Path.Combine(systemRoot, "Windows.old"),
                Category = "SystemFile",
                BadgeText = "系統備份資料夾",
                GuidanceText = "Windows 大版本升級後的舊系統備份，確認升級穩定後可透過 Windows 內建「磁碟清理」移除。",
                CanOpenFolder = false,
                IsSingleFile = false
            });

            // --- 可清理（Windows Update 下載快取，重複使用 JunkScanner 已算好的數字） ---
            specs.Add(new HotspotSpec
            {
                Id = "WindowsUpdateDownload",
                Label = "Windows Update 下載安裝快取",
                Path = Path.Combine(windowsDir, @"SoftwareDistribution\Download"),
                Category = "Cleanable",
                BadgeText = "可於垃圾清理釋放",
                GuidanceText = "Windows 更新下載暫存檔，可在「垃圾清理」頁面勾選「Windows Update 下載安裝快取」安全清除。",
                CanOpenFolder = true,
                IsSingleFile = false
            });

            // --- 個人快取 / 個人資料（一律只檢視，絕不清理） ---
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                // These three app folders are walked and then raised to the matching cached cache
                // size when that is larger. Each is shown only if its folder exists at loop time.
                specs.Add(new HotspotSpec
                {
                    Id = "LineData",
                    Label = "LINE 電腦版資料夾（含快取與聊天記錄）",
                    Path = Path.Combine(localAppData, "LINE"),
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；若佔用過大可至 LINE 設定中清除快取，或於垃圾清理僅清理安全圖片快取。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
                specs.Add(new HotspotSpec
                {
                    Id = "ChromeData",
                    Label = "Google Chrome 應用程式資料夾",
                    Path = Path.Combine(localAppData, @"Google\Chrome"),
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；包含設定檔、擴充功能與快取，可在垃圾清理中安全清除網頁圖片快取。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
                specs.Add(new HotspotSpec
                {
                    Id = "EdgeData",
                    Label = @"Microsoft Edge 應用程式資料夾",
                    Path = Path.Combine(localAppData, @"Microsoft\Edge"),
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；包含設定檔、擴充功能與快取，可在垃圾清理中安全清除網頁圖片快取。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
            }

            // ==================================================================================
            // 個人資料夾：依所在磁碟槽區分這個資料夾是否佔用系統槽。
            // ==================================================================================
            string downloadsPath = ResolveDownloadsPath(userProfile);
            // ResolveDownloadsPath returns empty only when neither the registry nor the profile
            // yields a path; then no Downloads row is added.
            if (!string.IsNullOrWhiteSpace(downloadsPath))
            {
                // Off the system drive, the label and guidance name the drive. For example,
                // D:\Data\Downloads gets the label suffix "(D: 槽)" and disclaimer-based guidance
                // naming D: and the system drive C:. The "?? systemRoot" covers a null root.
                bool onSystemDrive = IsOnSystemDrive(downloadsPath, systemRoot);
                string label = onSystemDrive
                    ? "個人下載資料夾 (Downloads)"
                    : "個人下載資料夾 (" + (Path.GetPathRoot(downloadsPath) ?? systemRoot).TrimEnd('\\') + " 槽)";
                specs.Add(new HotspotSpec
                {
                    Id = "UserDownloads",
                    Label = label,
                    Path = downloadsPath,
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = onSystemDrive
                        ? "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；建議自行開啟檢查是否有已安裝完畢的大型安裝檔（.exe / .zip / .iso）。"
                        : UserFolderDisclaimer + "（目前已位於 " + (Path.GetPathRoot(downloadsPath) ?? systemRoot).TrimEnd('\\') + "，未佔用系統槽 " + systemRoot.TrimEnd('\\') + " 空間）。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
            }

            // Videos 會跟著 Known Folder 搬家；取不到值時退回 USERPROFILE 底下的同名資料夾。
            string videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // The profile fallback is used only when the folder lookup returns blank; a redirected
            // Videos folder is used as returned.
            if (string.IsNullOrWhiteSpace(videosPath) && !string.IsNullOrWhiteSpace(userProfile))
            {
                videosPath = Path.Combine(userProfile, "Videos");
            }
            if (!string.IsNullOrWhiteSpace(videosPath))
            {
                // Same drive test and label scheme as Downloads.
                bool videoOnSys = IsOnSystemDrive(videosPath, systemRoot);
                string videoLabel = videoOnSys
                    ? "個人影片資料夾 (Videos)"
                    : "個人影片資料夾 (" + (Path.GetPathRoot(videosPath) ?? systemRoot).TrimEnd('\\') + " 槽)";
                specs.Add(new HotspotSpec
                {
                    Id = "UserVideos",
                    Label = videoLabel,
                    Path = videosPath,
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = videoOnSys
                        ? "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；大型錄影或影片檔案建議自行備份或移至其他磁碟槽／外接硬碟。"
                        : UserFolderDisclaimer + "（目前已位於 " + (Path.GetPathRoot(videosPath) ?? systemRoot).TrimEnd('\\') + "，未佔用系統槽 " + systemRoot.TrimEnd('\\') + " 空間）。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
            }

            // Desktop 同理
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Same fallback rule as Videos: the Desktop folder under the profile is used only when
            // the lookup is blank.
            if (string.IsNullOrWhiteSpace(desktopPath) && !string.IsNullOrWhiteSpace(userProfile))
            {
                desktopPath = Path.Combine(userProfile, "Desktop");
            }
            if (!string.IsNullOrWhiteSpace(desktopPath))
            {
                // Same drive test and label scheme as Downloads.
                bool desktopOnSys = IsOnSystemDrive(desktopPath, systemRoot);
                string desktopLabel = desktopOnSys
                    ? "個人桌面資料夾 (Desktop)"
                    : "個人桌面資料夾 (" + (Path.GetPathRoot(desktopPath) ?? systemRoot).TrimEnd('\\') + " 槽)";
                specs.Add(new HotspotSpec
                {
                    Id = "UserDesktop",
                    Label = desktopLabel,
                    Path = desktopPath,
                    Category = "UserFolder",
                    BadgeText = "個人資料夾（唯讀）",
                    GuidanceText = desktopOnSys
                        ? "個人資料夾 — 僅供檢視，本軟體絕不自動刪除；桌面存放大量影片或壓縮檔會佔用系統槽空間，建議自行整理分類。"
                        : UserFolderDisclaimer + "（目前已位於 " + (Path.GetPathRoot(desktopPath) ?? systemRoot).TrimEnd('\\') + "，未佔用系統槽 " + systemRoot.TrimEnd('\\') + " 空間）。",
                    CanOpenFolder = true,
                    IsSingleFile = false
                });
            }

            // ==================================================================================
            // 單次呼叫的累積總預算：每個資料夾拿「剩餘總預算 / 還沒掃的資料夾數」，總預算見底就以 0 標記截斷。
            // ==================================================================================
            for (int specIndex = 0; specIndex < specs.Count; specIndex++)
            {
                HotspotSpec spec = specs[specIndex];
                // Display fields are copied up front. Exists, SizeBytes and IsTruncated are filled
                // in by whichever branch below measures the entry.
                StorageHotspotItem item = new StorageHotspotItem
                {
                    Id = spec.Id,
                    Label = spec.Label,
                    Path = spec.Path,
                    Category = spec.Category,
                    BadgeText = spec.BadgeText,
                    GuidanceText = spec.GuidanceText,
                    CanOpenFolder = spec.CanOpenFolder
                };

                // Single files never draw on the time budget. They are added only when their
                // length can be read, so a missing or unreadable file produces no row at all.
                if (spec.IsSingleFile)
                {
                    long fileSize;
                    if (TryGetSingleFileLength(spec.Path, out fileSize))
                    {
                        item.Exists = true;
                        item.SizeBytes = fileSize;
                        results.Add(item);
                    }
                    continue;
                }

                // This check also runs before the cached branch, so a cached update size is not
                // shown when the folder itself is gone.
                if (!Directory.Exists(spec.Path))
                {
                    // 資料夾不存在 → 整項略過，絕不顯示偽造的 0 GB。
                    continue;
                }

                // --- 已有數字的來源就重用，不再重算（Windows Update 下載快取） ---
                if (string.Equals(spec.Id, "WindowsUpdateDownload", StringComparison.OrdinalIgnoreCase)
                    && cachedBytes.TryGetValue("WindowsUpdateCache", out long cachedWu))
                {
                    // The cached figure is taken as complete, so no walk time is spent on this
                    // folder.
                    item.Exists = true;
                    item.SizeBytes = cachedWu;
                    item.IsTruncated = false;
                    results.Add(item);
                    continue;
                }

                // --- 計算還有幾個存在且需要遞迴統計的資料夾要分這份剩餘預算 ---
                int pendingCount = 1; // 先把自己算進去
                // Counts the folders still to be walked after this one, so the remaining budget
                // can be split. Single files and a cached update folder are left out because they
                // cost no walk time. Example: at Chrome, with Edge, Downloads, Videos and Desktop
                // all present, pendingCount is 5.
                for (int nextIdx = specIndex + 1; nextIdx < specs.Count; nextIdx++)
                {
                    HotspotSpec nextSpec = specs[nextIdx];
                    if (nextSpec == null || nextSpec.IsSingleFile)
                    {
                        continue;
                    }
                    // 已知 cached → 不算進「待掃描」池（會走快路徑，不吃預算）。
                    if (string.Equals(nextSpec.Id, "WindowsUpdateDownload", StringComparison.OrdinalIgnoreCase)
                        && cachedBytes.ContainsKey("WindowsUpdateCache"))
                    {
                        continue;
                    }
                    // A check that throws counts as a folder that doesn't exist.
                    try
                    {
                        if (Directory.Exists(nextSpec.Path))
                        {
                            pendingCount++;
                        }
                    }
                    catch
                    {
                    }
                }

                // Time left for the whole call; it can go negative once the call has overrun.
                long remainingTotal = TotalBudgetMs - stopWatch.ElapsedMilliseconds;
                // With 15 ms or less left, the folder is not walked at all. It still appears as an
                // existing 0-byte item, and IsTruncated sets it apart from a measured empty
                // folder.
                if (remainingTotal <= 15)
                {
                    // 總預算已經見底：這一項標記成已截斷、並以 0 誠實回報。
                    item.Exists = true;
                    item.SizeBytes = 0L;
                    item.IsTruncated = true;
                }
                else
                {
                    // A fair share of what is left, never under 15 ms, then capped at
                    // PerFolderBudgetMs. Example: 900 ms left and 4 pending gives 225, capped to
                    // 220; 40 ms left and 4 pending gives 10, raised to 15.
                    int allocated = (int)Math.Max(15L, remainingTotal / pendingCount);
                    if (allocated > remainingTotal)
                    {
                        allocated = (int)remainingTotal;
                    }
                    int perFolderBudget = Math.Min(PerFolderBudgetMs, allocated);

                    bool truncated;
                    // The walk returns a partial sum when it hits its time limit or
                    // MaxEntriesPerFolder. SizeBytes is then a lower bound and truncated comes
                    // back true.
                    long totalBytes = MeasureDirectoryBounded(
                        spec.Path,
                        perFolderBudget,
                        MaxEntriesPerFolder,
                        out truncated);

                    item.Exists = true;
                    item.SizeBytes = totalBytes;
                    item.IsTruncated = truncated;
                }

                // 若 JunkScanner 算出的快取大小大於目前統計值，就以快取大小作為這個資料夾的下限。
                long cacheSize = 0L;
                // TryGetValue leaves cacheSize at 0 when the key is missing, so the floor applies
                // only when a cache size was passed in. Example: a truncated Chrome walk of 2 GB
                // with a ChromeCache of 3 GB reports 3 GB, and IsTruncated keeps the walk's value.
                // This also lifts a budget-exhausted 0 up to the cache size.
                if (string.Equals(spec.Id, "ChromeData", StringComparison.OrdinalIgnoreCase))
                {
                    cachedBytes.TryGetValue("ChromeCache", out cacheSize);
                }
                else if (string.Equals(spec.Id, "EdgeData", StringComparison.OrdinalIgnoreCase))
                {
                    cachedBytes.TryGetValue("EdgeCache", out cacheSize);
                }
                else if (string.Equals(spec.Id, "LineData", StringComparison.OrdinalIgnoreCase))
                {
                    cachedBytes.TryGetValue("LineCache", out cacheSize);
                }

                if (cacheSize > item.SizeBytes)
                {
                    item.SizeBytes = cacheSize;
                }

                // Every existing folder reaches this point, including those reported as 0 because
                // the budget ran out.
                results.Add(item);
            }

            // Sorted by size only, largest first. List.Sort is not stable, so entries of equal
            // size may come out in any order.
            results.Sort(delegate(StorageHotspotItem a, StorageHotspotItem b)
            {
                return b.SizeBytes.CompareTo(a.SizeBytes); // 由大到小
            });

            return results;
        }

        /// <summary>
        /// 解析使用者的下載路徑：優先讀 HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders
        /// 底下 Downloads Known Folder 的值，解析不到才退回 USERPROFILE\Downloads。
        /// </summary>
        public static string ResolveDownloadsPath(string userProfile)
        {
            // Any exception while opening or reading the key falls through to the profile default.
            try
            {
                // Opened read-only; a missing key gives null and also falls through.
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", false))
                {
                    if (key != null)
                    {
                        // The value name is used exactly as written. A value that is not a string
                        // fails the "as" cast and leads to the fallback.
                        object raw = key.GetValue("{374DE290-123F-4565-9164-39C4925E467B}");
                        string knownPath = raw as string;
                        if (!string.IsNullOrWhiteSpace(knownPath))
                        {
                            // Values under this key may contain variables such as %USERPROFILE%,
                            // so they are expanded first. The result is not checked for existence
                            // here; Scan's loop and ScanLargeFilesInRoots test the folder later.
                            string expanded = Environment.ExpandEnvironmentVariables(knownPath.Trim());
                            if (!string.IsNullOrWhiteSpace(expanded))
                            {
                                return expanded;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 註冊表讀不到就退回預設推定路徑。
            }

            // When neither source yields a path, empty is returned and the callers drop the
            // Downloads entry.
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                return Path.Combine(userProfile, "Downloads");
            }
            return string.Empty;
        }

        private static bool TryGetSingleFileLength(string filePath, out long length)
        {
            // Set up front, so every false return leaves a defined 0.
            length = 0L;
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return false;
                }

                FileInfo info = new FileInfo(filePath);
                if (!info.Exists)
                {
                    return false;
                }

                // Every reparse point is rejected outright for single files, without the tag
                // checks ShouldSkipEntry applies to walked entries.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                length = info.Length;
                return true;
            }
            catch
            {
                // Access or path errors leave the file out instead of showing it as 0 bytes.
                return false;
            }
        }

        /// <summary>
        /// 以「時間預算 + 項目上限」為停止條件的有界遞迴目錄大小統計。**唯讀**，只用 FileInfo.Length／DirectoryInfo 列舉。
        /// 掛載點、符號連結、無法辨識的重解析點與需回呼的雲端檔一律略過。
        /// 回傳值：沒量完或碰到預算上限 → 回傳到那個瞬間為止的部分總和，並把 truncated 設成 true。
        /// </summary>
        public static long MeasureDirectoryBounded(string rootDir, int budgetMs, int maxEntries, out bool truncated)
        {
            truncated = false;
            // A missing folder returns 0 with truncated false, the same as an empty folder; Scan
            // checks for existence itself before calling.
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir))
            {
                return 0L;
            }

            // 根目錄本身若應略過，視為零佔用，避免把 symlink 目標大小算進來。
            try
            {
                // A root that is a link, a mount point or needs a recall, or whose attributes
                // can't be read, returns 0 without truncation.
                FileAttributes rootAttr = File.GetAttributes(rootDir);
                if (ShouldSkipEntry(rootDir, rootAttr))
                {
                    return 0L;
                }
            }
            catch
            {
                return 0L;
            }

            // Non-positive limits are clamped to 1 rather than rejected.
            if (budgetMs <= 0)
            {
                budgetMs = 1;
            }
            if (maxEntries <= 0)
            {
                maxEntries = 1;
            }

            // This timer is local to one walk; Scan's overall budget only decides how much time
            // this call gets.
            Stopwatch timer = Stopwatch.StartNew();
            long total = 0L;
            int entriesVisited = 0;

            // An explicit stack gives a depth-first walk without recursion, so deep trees can't
            // overflow the call stack. The last sub-folder found is the next one opened.
            Stack<string> pending = new Stack<string>();
            pending.Push(rootDir);

            while (pending.Count > 0)
            {
                // Checked before each folder is opened. Hitting the time limit or the entry cap
                // ends the walk, and folders still on the stack are never counted.
                if (timer.ElapsedMilliseconds >= budgetMs || entriesVisited >= maxEntries)
                {
                    truncated = true;
                    break;
                }

                string current = pending.Pop();
                DirectoryInfo currentDir;
                try
                {
                    currentDir = new DirectoryInfo(current);
                    // Each popped folder is checked again, so one that can't be read or now needs
                    // skipping is passed over without ending the walk.
                    if (ShouldSkipEntry(current, currentDir.Attributes))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                try
                {
                    // Enumeration is lazy, so an access error can surface part-way through. The
                    // outer catch then drops the rest of that folder but keeps what was already
                    // added.
                    foreach (FileSystemInfo entry in currentDir.EnumerateFileSystemInfos())
                    {
                        // Every entry counts toward maxEntries, including skipped entries and
                        // folders. With 40000, the 40001st entry trips the check, so at most 40000
                        // entries are processed.
                        entriesVisited++;

                        // The clock is read only on every 64th entry, so up to 63 more entries can
                        // be handled after the time has run out.
                        if (entriesVisited > maxEntries ||
                            (entriesVisited % 64 == 0 && timer.ElapsedMilliseconds >= budgetMs))
                        {
                            truncated = true;
                            break;
                        }

                        try
                        {
                            if (ShouldSkipEntry(entry.FullName, entry.Attributes))
                            {
                                continue;
                            }
                            DirectoryInfo subDir = entry as DirectoryInfo;
                            if (subDir != null)
                            {
                                // Folders are only queued here; their entries are counted when the
                                // folder is popped and enumerated.
                                pending.Push(subDir.FullName);
                                continue;
                            }

                            FileInfo file = entry as FileInfo;
                            if (file != null)
                            {
                                // Length as enumerated; the per-entry catch drops any file whose
                                // length can't be read.
                                total += file.Length;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    // 目錄在列舉期間消失或權限不足 → 跳過
                }
            }

            return total;
        }

        private static void AddUniqueRoot(
            List<KeyValuePair<string, string>> list,
            HashSet<string> seenFullPathOnDisk,
            string label,
            string path)
        {
            string key = NormalizeRootPath(path);
            if (!string.IsNullOrEmpty(key) && seenFullPathOnDisk.Add(key))
            {
                list.Add(new KeyValuePair<string, string>(label, key));
            }
        }

        /// <summary>
        /// 正規化根路徑：磁碟槽根保留結尾反斜線，其餘去掉結尾反斜線；供根資料夾去重使用。
        /// </summary>
        public static string NormalizeRootPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }
            try
            {
                // GetFullPath resolves relative segments against the current directory. For
                // example, "C:\Users\Me\..\Me\Videos\" becomes "C:\Users\Me\Videos\" before the
                // trailing separator is trimmed.
                string full = Path.GetFullPath(path.Trim());
                if (string.IsNullOrEmpty(full))
                {
                    return string.Empty;
                }
                // A drive root such as E:\ keeps its separator, because "E:" alone means the
                // current directory on drive E.
                if (full.Length == 3 && full[1] == ':' && full[2] == '\\')
                {
                    return full; // e.g. E:\ — 保留根槽末尾的反斜線
                }
                if (full.Length == 2 && full[1] == ':')
                {
                    return full + "\\";
                }
                // For example, "D:\Data\Downloads\" becomes "D:\Data\Downloads".
                return full.TrimEnd('\\');
            }
            catch
            {
                // GetFullPath throws on invalid characters or unsupported formats; such paths
                // normalize to empty and are then ignored.
                return string.Empty;
            }
        }

        /// <summary>
        /// Roots are added in the order Downloads, Desktop, Videos. Because ScanLargeFilesInRoots
        /// hands out budget by position, Downloads gets the first share.
        /// </summary>
        public static List<LargeFileItem> ScanLargeUserFiles(int topCount, long minSizeBytes)
        {
            if (topCount <= 0)
            {
                topCount = 8;
            }
            if (minSizeBytes <= 0L)
            {
                minSizeBytes = DefaultLargeFileMinBytes;
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            List<KeyValuePair<string, string>> roots = new List<KeyValuePair<string, string>>();
            // Stops the same folder from being walked twice under two labels.
            HashSet<string> seenFullPathOnDisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string downloadsPath = ResolveDownloadsPath(userProfile);
            // An empty Downloads path normalizes to empty, so AddUniqueRoot skips it.
            AddUniqueRoot(roots, seenFullPathOnDisk, "下載 (Downloads)", downloadsPath);

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktopPath) && !string.IsNullOrWhiteSpace(userProfile))
            {
                desktopPath = Path.Combine(userProfile, "Desktop");
            }
            AddUniqueRoot(roots, seenFullPathOnDisk, "桌面 (Desktop)", desktopPath);

            string videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrWhiteSpace(videosPath) && !string.IsNullOrWhiteSpace(userProfile))
            {
                videosPath = Path.Combine(userProfile, "Videos");
            }
            AddUniqueRoot(roots, seenFullPathOnDisk, "影片 (Videos)", videosPath);

            // 三個根資料夾共用同一組「單次總預算＋項目上限」，由 ScanLargeFilesInRoots 依剩餘預算分配給每個根。
            return ScanLargeFilesInRoots(roots, topCount, minSizeBytes, LargeFileTotalBudgetMs, LargeFileMaxEntries);
        }

        /// <summary>
        /// 在一組固定的 (顯示標籤, 實際路徑) 底下，找出底下最大的個別檔案（各自 >= minSizeBytes）。
        /// 跟 MeasureDirectoryBounded 一樣，絕不刪除／移動／寫入任何東西 — 只讀 FileInfo.Length。
        /// 同一個檔案路徑不會被重複列出；單一檔案讀取出錯會直接略過，不影響其他檔案。
        /// </summary>
        /// <param name="labeledRoots">呼叫端明確決定的顯示標籤與實際路徑配對。</param>
        /// <param name="budgetMs">整個方法共用的單次總時間上限（毫秒）。每個根資料夾分配到剩餘預算的一部分。</param>
        /// <param name="maxEntries">整個方法共用的單次總檢視項目上限，同樣在所有根之間分配。</param>
        public static List<LargeFileItem> ScanLargeFilesInRoots(
            IList<KeyValuePair<string, string>> labeledRoots,
            int topCount,
            long minSizeBytes,
            int budgetMs,
            int maxEntries)
        {
            List<LargeFileItem> results = new List<LargeFileItem>();

            if (labeledRoots == null || labeledRoots.Count == 0)
            {
                return results;
            }

            // Same topCount default as ScanLargeUserFiles. A negative minimum becomes 0, which
            // keeps every file found.
            if (topCount <= 0)
            {
                topCount = 8;
            }
            if (minSizeBytes < 0L)
            {
                minSizeBytes = 0L;
            }
            if (budgetMs <= 0)
            {
                budgetMs = 1;
            }
            if (maxEntries <= 0)
            {
                maxEntries = 1;
            }

            // One timer and one entry count cover the whole call; each root also gets its own
            // timer and count below.
            Stopwatch overallTimer = Stopwatch.StartNew();
            int totalEntriesVisited = 0;
            // Paths already listed, compared case-insensitively, so a file reachable through
            // overlapping roots, such as one root nested inside another, appears once.
            HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int rootIdx = 0; rootIdx < labeledRoots.Count; rootIdx++)
            {
                // Once the whole budget or the entry cap is spent, the remaining roots are not
                // walked at all.
                long remainingBudgetMs = budgetMs - overallTimer.ElapsedMilliseconds;
                int remainingEntries = maxEntries - totalEntriesVisited;
                if (remainingBudgetMs <= 0 || remainingEntries <= 0)
                {
                    break;
                }

                // Each root's share is recomputed from what is left, so time a root doesn't use
                // goes to later roots. Example with 600 ms and 20000 entries over 3 roots: the
                // first gets 200 ms and 6666 entries. If it uses 50 ms and 1000 entries, the
                // second gets 550 / 2 = 275 ms and 19000 / 2 = 9500 entries.
                int remainingRoots = labeledRoots.Count - rootIdx;
                long perRootBudgetMs = Math.Max(1L, remainingBudgetMs / remainingRoots);
                int perRootMaxEntries = Math.Max(1, remainingEntries / remainingRoots);

                KeyValuePair<string, string> rootEntry = labeledRoots[rootIdx];
                string rootLabel = rootEntry.Key ?? string.Empty;
                // Paths are normalized here as well, so callers may pass raw paths. A blank or
                // missing root is skipped, and later roots absorb its share.
                string rootDir = NormalizeRootPath(labeledRoots[rootIdx].Value);
                if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir))
                {
                    continue;
                }

                try
                {
                    // Same root rule as MeasureDirectoryBounded: a skipped or unreadable root
                    // contributes no files.
                    FileAttributes rootAttr = File.GetAttributes(rootDir);
                    if (ShouldSkipEntry(rootDir, rootAttr))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                Stopwatch rootTimer = Stopwatch.StartNew();
                int entriesVisitedForRoot = 0;
                bool truncatedRoot = false;

                Stack<string> pending = new Stack<string>();
                pending.Push(rootDir);

                // truncatedRoot ends only this root's walk; the next root still runs if the
                // overall limits allow it.
                while (pending.Count > 0 && !truncatedRoot)
                {
                    // Both this root's share and the call-wide caps are checked before each folder
                    // is opened.
                    if (rootTimer.ElapsedMilliseconds >= perRootBudgetMs
                        || overallTimer.ElapsedMilliseconds >= budgetMs
                        || entriesVisitedForRoot >= perRootMaxEntries
                        || totalEntriesVisited >= maxEntries)
                    {
                        truncatedRoot = true;
                        break;
                    }

                    string current = pending.Pop();
                    DirectoryInfo currentDir;
                    try
                    {
                        currentDir = new DirectoryInfo(current);
                        if (ShouldSkipEntry(current, currentDir.Attributes))
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        foreach (FileSystemInfo entry in currentDir.EnumerateFileSystemInfos())
                        {
                            entriesVisitedForRoot++;
                            totalEntriesVisited++;

                            // The entry caps are checked on every entry, while both clocks are
                            // read only on every 64th entry.
                            if (entriesVisitedForRoot > perRootMaxEntries
                                || totalEntriesVisited > maxEntries
                                || (entriesVisitedForRoot % 64 == 0
                                    && (rootTimer.ElapsedMilliseconds >= perRootBudgetMs
                                        || overallTimer.ElapsedMilliseconds >= budgetMs)))
                            {
                                truncatedRoot = true;
                                break;
                            }

                            try
                            {
                                string entryPath = entry.FullName;
                                if (ShouldSkipEntry(entryPath, entry.Attributes))
                                {
                                    continue;
                                }
                                DirectoryInfo subDir = entry as DirectoryInfo;
                                if (subDir != null)
                                {
                                    pending.Push(entryPath);
                                    continue;
                                }

                                FileInfo file = entry as FileInfo;
                                if (file == null)
                                {
                                    continue;
                                }

                                // Files below minSizeBytes still count as visited but are not
                                // kept; with the default 50 MiB, a 40 MiB file is passed over. The
                                // duplicate check runs after the size test, so small files never
                                // enter the set.
                                long fileSize = file.Length;
                                if (fileSize < minSizeBytes || !seenPaths.Add(entryPath))
                                {
                                    continue;
                                }

                                // The local write time is formatted as yyyy-MM-dd HH:mm with the
                                // invariant culture, so the text doesn't follow the user's locale.
                                results.Add(new LargeFileItem
                                {
                                    FileName = file.Name,
                                    FullPath = entryPath,
                                    FolderLabel = rootLabel,
                                    SizeBytes = fileSize,
                                    LastModifiedLocal = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                                });
                            }
                            catch
                            {
                                // 單一檔案讀取失敗（權限／掃描中被移除） → 直接略過，不中止整體顯示
                            }
                        }
                    }
                    catch
                    {
                        // 整個資料夾列舉失敗（權限不足／剛好移除） → 靜默略過，不影響其他根資料夾
                    }
                }
            }

            // Every qualifying file is collected and trimmed only at the end. Ties in size are
            // ordered by full path, ignoring case, so the same files always come out in the same
            // order.
            results.Sort(delegate(LargeFileItem a, LargeFileItem b)
            {
                int sizeCmp = b.SizeBytes.CompareTo(a.SizeBytes);
                if (sizeCmp != 0)
                {
                    return sizeCmp;
                }
                return string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase);
            });

            // Keeps the largest topCount files; for example, 12 files found with topCount 8 drops
            // the last 4.
            if (results.Count > topCount)
            {
                results.RemoveRange(topCount, results.Count - topCount);
            }

            return results;
        }
    }
}
