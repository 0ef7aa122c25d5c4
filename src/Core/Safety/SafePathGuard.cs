/*
 * Decides whether a path may be deleted by a cleanup pass, using normalized full-path comparisons
 * instead of substring matching. Static fields resolve the Windows, profile, AppData, ProgramData,
 * OneDrive and other protected roots once, when the type loads, and IsInHardDeniedPath matches
 * each candidate against them. CanSafelyDeleteFile and CanSafelyDeleteFileInVerifiedRoot run the
 * checks in a fixed order: hard-denied roots, containment in the caller's root, reparse points on
 * the file or any parent, the extension list, then the ten-minute freshness window. The delete
 * checks refuse empty, unparsable, extended-length and UNC input, and they also refuse a file when
 * its attributes or times cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
namespace PelviMex.Core.Safety
{
    // ── 路徑安全守門員（白名單 + 黑名單 + 符號連結 / Reparse Point 防護）────────────
    // 用於清理程式實際 File.Delete(...) 前的「最後防線」守門員。
    //
    //  防護重點：
    //  - 黑名單使用「正規化比對」取代字串子字串比對；允許自動清理的白名單子樹
    //        僅限 Windows\Temp、Windows\SoftwareDistribution\Download、Windows\Minidump；
    //        其餘 Windows 子目錄（System32、WinSxS、SysWOW64 等）一律拒刪。
    //  - 驗證時若仍存在 Reparse Point（符號連結 / 掛載點 / junction）即跳過，
    //        避免 junction 把路徑轉向 System32 等系統目錄。
    //  - AppData 整棵樹、ProgramData、使用者 Downloads/Desktop/Documents、%OneDrive%
    //        改為「绝对黑名单」（硬性拒絕，非僅作白名單判斷的前置條件）。
    //  - 應用程式快取類別另設副檔名黑名單，永不刪除資料庫/憑證/文件類檔案；
    //        WAL / SHM / journal 等資料庫配對檔一律禁止。
    //  - 10 分鐘暫存寬限期，涵蓋 LastWriteTime 與 CreationTime。
    //  - 路徑支援：明文禁止 \\?\、\??\、\\.\ 與 UNC \\。
    public static class SafePathGuard
    {
        // ── 副檔名黑名單（應用程式快取類別專用）──────────────────────
        // 理由：這些副檔名多為「使用者資料」或「資料庫 / 憑證」，不應被一般清理器刪除。
        // 副檔名比對採「字串結尾 == 副檔名」，不採子字串 Contains，避免 .dbexample 之類的雜訊。
        private static readonly HashSet<string> ForbiddenAppCacheExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // 資料庫類
            ".db", ".db3", ".sqlite", ".sqlite3", ".s3db", ".ldb",
            // 憑證 / 私鑰類
            ".key", ".pem", ".kdbx", ".pfx", ".p12", ".cer",
            // Office / 文件類（使用者資料）
            ".docx", ".xlsx", ".pptx", ".pdf", ".doc", ".xls",
            // Outlook / Mail 類
            ".pst", ".ost"
        };

        // ── 快取的「使用者 / 設定檔」關鍵路徑（啟動時一次解析，供絕對黑名單使用）──
        // 快取原因：IsInHardDeniedPath 每個候選檔都會被呼叫一次（O(N)），
        // 若每次重新讀取環境變數 / SpecialFolder 將帶來 O(N*X) 的重複工作。
        // 同時 ProfileDir / LocalAppData / ProgramData 也需要至少「一層容錯」
        // 以防使用者將 %UserProfile% 重導向到非 %SystemDrive%\Users 的位置。
        private static readonly string CachedWindowsDir = NormalizeFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\');

        /// <summary>
        /// Static field initializers run in textual order, so CachedWindowsDir and
        /// CachedUserProfileDir must stay above every initializer that calls ResolveUsersRootDir,
        /// GetSystemDriveRoot or BuildOneDriveRoots. If they were moved below, those methods would
        /// read null and quietly take their fallback paths.
        /// </summary>
        private static readonly string CachedUserProfileDir = NormalizeFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\');

        /// <summary>
        /// Each cached root is stored without its trailing backslash, so later checks can append
        /// exactly one. A lookup that yields a UNC or unresolvable path is stored as an empty
        /// string, and IsEqualOrAncestor then never matches it.
        /// </summary>
        private static readonly string CachedLocalAppDataDir = NormalizeFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).TrimEnd('\\');

        private static readonly string CachedAppDataDir = NormalizeFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).TrimEnd('\\');

        private static readonly string CachedUsersRootDir = ResolveUsersRootDir();

        private static readonly string CachedProgramDataDir = NormalizeFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).TrimEnd('\\');

        /// <summary>
        /// Holds every distinct OneDrive root found. When the list is empty, step 2.5 of
        /// IsInHardDeniedPath has nothing to check.
        /// </summary>
        private static readonly List<string> CachedOneDriveRoots = BuildOneDriveRoots();

        /// <summary>Windows 下允許自動清理的安全子樹（正規化後、已去尾端反斜線）。
        /// SoftwareDistribution 只允許 Download；Catroot、DataStore、Windows.old 明確排除。</summary>
        private static readonly List<string> CachedAllowedWindowsCleanerSubtrees = BuildAllowedWindowsCleanerSubtrees();

        /// <summary>紅色硬黑名單（含桌面、文件等使用者資料夾、System32、Program Files、Recovery 等）。
        /// candidate 等同、位於或為其祖先即視為硬禁刪。</summary>
        private static readonly List<string> CachedHardDeniedRoots = BuildHardDeniedRoots();

        // ── P/Invoke：GetFileAttributesW（無 SafeHandle 依賴；失敗不拋出）──
        // 僅讀取屬性，不開啟檔案。
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributesW")]
        private static extern uint GetFileAttributesW(string lpFileName);

        /// <summary>
        /// GetFileAttributesW returns this all-ones value when it cannot read the path, for example
        /// when the path does not exist. Each caller decides for itself whether that counts as a
        /// reparse point.
        /// </summary>
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        /// <summary>
        /// Bit tested against the returned attribute mask. It is set for symbolic links, junctions
        /// and mount points alike.
        /// </summary>
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;

        // ── 將 BCL 無法正規化的路徑字面與 UNC 明文分流 ───────────
        /// <summary>判斷字串是否&quot;字面上&quot;以 \\?\、\??\、\\.\、\\ 或 // 開頭。
        /// .NET 的 Path.GetFullPath 在處理這些前綴時常會把路徑解構後再組合，例如
        /// `\\?\C:\Windows\..\Users` 會被正規化成 `C:\Users`（前綴消失），或對 UNC 擲出問題
        /// 例外，均無法保留 Extended-Length / NT Object Manager 路徑語意，故改以字串掃描手動分流。</summary>
        public static bool IsExtendedOrUncPath(string path)
        {
            // Empty or whitespace input returns false here, so callers that must reject it, such
            // as NormalizeFullPath, check for it themselves.
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Trimming first stops leading spaces from hiding a prefix. For example, "
            // \\server\share" is still caught.
            string p = path.Trim();
            // The bare double-backslash test already covers the \\?\ and \\.\ forms on its own.
            // The // test catches UNC paths written with forward slashes.
            return p.StartsWith("\\\\?\\", StringComparison.Ordinal)
                || p.StartsWith("\\??\\", StringComparison.Ordinal)
                || p.StartsWith("\\\\.\\", StringComparison.Ordinal)
                || p.StartsWith("\\\\", StringComparison.Ordinal)
                || p.StartsWith("//", StringComparison.Ordinal);
        }

        // ── 路徑正規化（統一分隔符、消除 ..） ─────────────
        /// <summary>正規化單一路徑：trim → 判斷 \\?\ / \??\ / \\.\ / UNC → Path.GetFullPath → 失敗回傳空字串。
        /// 遇到上述前綴直接回傳空字串，刻意不呼叫 GetFullPath，以免把前綴解構掉。</summary>
        public static string NormalizeFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            if (IsExtendedOrUncPath(path)) return string.Empty;
            try
            {
                // GetFullPath resolves relative input against the process's current directory.
                // When that directory is a network share, a relative name can come back as a UNC
                // path, and the check after this line catches it.
                string full = Path.GetFullPath(path.Trim());
                // 正規化後的結果若仍以這些前綴開頭，也拒絕之。
                if (IsExtendedOrUncPath(full)) return string.Empty;
                return full;
            }
            catch
            {
                // Any exception from GetFullPath, such as one for illegal characters or an
                // over-long path, becomes an empty string, which every caller treats as invalid.
                return string.Empty;
            }
        }

        /// <summary>確保正規化後的路徑末端帶有一個分隔符，使得 `StartsWith(X + "\\")` 這類
        /// 子路徑比較不會把名稱相鄰的兄弟目錄誤判為子路徑。</summary>
        public static string EnsureTrailingSeparator(string normalizedPath)
        {
            if (string.IsNullOrEmpty(normalizedPath)) return string.Empty;
            if (normalizedPath.EndsWith("\\", StringComparison.Ordinal)
                || normalizedPath.EndsWith("/", StringComparison.Ordinal))
            {
                return normalizedPath;
            }
            // Example: C:\Temp becomes C:\Temp\, so C:\Temp2\x.log no longer passes a StartsWith
            // test meant for C:\Temp.
            return normalizedPath + Path.DirectorySeparatorChar;
        }

        /// <summary>判斷 candidatePath 是否「等同於」或「位於」 allowedRoot 子樹之下。
        /// 兩邊都會先正規化，再比較，避免相對路徑與 `..` 騙過子字串比對。</summary>
        public static bool IsSubPathOf(string candidatePath, string allowedRoot)
        {
            // Both sides are normalized, so .. segments are resolved before comparing. An
            // extended-length, UNC or invalid path on either side makes the result false.
            string normalizedCandidate = NormalizeFullPath(candidatePath);
            string normalizedRoot = NormalizeFullPath(allowedRoot);
            if (string.IsNullOrEmpty(normalizedCandidate) || string.IsNullOrEmpty(normalizedRoot))
            {
                return false;
            }

            string candidateTrimmed = normalizedCandidate.TrimEnd('\\');
            string rootTrimmed = normalizedRoot.TrimEnd('\\');
            // Equality after trimming trailing backslashes counts as inside. So C:\Temp\ matches
            // C:\Temp, and the root is reported as a sub-path of itself.
            if (string.Equals(candidateTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string rootWithSep = EnsureTrailingSeparator(normalizedRoot);
            // Example: C:\Temp\..\Windows\x.dll normalizes to C:\Windows\x.dll, which does not
            // start with C:\Temp\ and is rejected. The comparison ignores case.
            return normalizedCandidate.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>回傳目前硬黑名單根目錄集合（供單元測試與除錯日誌使用）。</summary>
        public static List<string> GetHardDeniedRoots()
        {
            // Returns the shared cached list itself, not a copy. Any change a caller makes to it
            // changes what IsInHardDeniedPath checks.
            return CachedHardDeniedRoots;
        }

        /// <summary>解析 `Users` 根目錄。優先以 %UserProfile% 的父目錄為依據（罕見的自訂
        /// 使用者設定檔位置），失敗時退回 `%SystemDrive%\Users`。</summary>
        private static string ResolveUsersRootDir()
        {
            if (!string.IsNullOrEmpty(CachedUserProfileDir))
            {
                try
                {
                    string parent = Path.GetDirectoryName(CachedUserProfileDir);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        string normalized = NormalizeFullPath(parent).TrimEnd('\\');
                        // The length test rejects a bare drive. For a profile directly under a
                        // drive root, such as C:\me, the parent trims to C:, and the method falls
                        // back to the Users folder on the system drive.
                        if (!string.IsNullOrEmpty(normalized) && normalized.Length > 2)
                        {
                            return normalized;
                        }
                    }
                }
                catch
                {
                    // Fall through to %SystemDrive%\Users.
                }
            }

            string systemDrive = GetSystemDriveRoot();
            if (string.IsNullOrEmpty(systemDrive)) return @"C:\Users";
            return NormalizeFullPath(Path.Combine(systemDrive, "Users")).TrimEnd('\\');
        }

        /// <summary>回傳系統碟根目錄（例如 `C:\`）。優先使用 Windows 目錄所在的磁碟，
        /// 失敗時退回 `C:\`。</summary>
        private static string GetSystemDriveRoot()
        {
            if (!string.IsNullOrEmpty(CachedWindowsDir))
            {
                try
                {
                    // Example: C:\Windows gives C:\. Unlike the cached directories, this root
                    // keeps its trailing backslash.
                    string pathRoot = Path.GetPathRoot(CachedWindowsDir);
                    if (!string.IsNullOrEmpty(pathRoot)) return pathRoot;
                }
                catch
                {
                    // Fall through to C:\.
                }
            }
            return @"C:\";
        }

        /// <summary>從多個 OneDrive 環境變數與 %UserProfile%\OneDrive 建構硬黑名單根目錄。
        /// 支援 Personal、Business 與多帳號場景（`OneDrive`、`OneDriveConsumer`、
        /// `OneDriveCommercial` 全都列入）；Windows 的 KFM 或使用者主動改路徑時必須靠環境變數才能涵蓋。</summary>
        private static List<string> BuildOneDriveRoots()
        {
            var raw = new List<string>();
            // Each variable is read on its own. An unset variable returns null, which
            // AddNormalized drops, and any exception is swallowed so the remaining roots are still
            // collected.
            string[] envVars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            for (int i = 0; i < envVars.Length; i++)
            {
                try { AddNormalized(raw, Environment.GetEnvironmentVariable(envVars[i])); }
                catch { }
            }

            // 同時列入 %UserProfile%\OneDrive，涵蓋環境變數未設定的情況。
            if (!string.IsNullOrEmpty(CachedUserProfileDir))
            {
                // Added whether or not the folder exists, so the default location is protected
                // before it is ever created.
                AddNormalized(raw, Path.Combine(CachedUserProfileDir, "OneDrive"));
            }

            var deduped = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < raw.Count; i++)
            {
                // When several variables point to the same folder, trimming and comparing without
                // case keeps a single entry for it.
                string trimmed = raw[i].TrimEnd('\\');
                if (seen.Add(trimmed)) deduped.Add(trimmed);
            }
            return deduped;
        }

        /// <summary>解析 Windows 下允許自動清理的安全子樹（正規化、去尾端反斜線）。用 Path.Combine
        /// 逐層串接，不使用字串相加，以符合 Path.Combine 對路徑形狀的契約。
        ///
        /// 本白名單只列出「單純、可被 Windows 自動或人為安全重建」的快取區塊。
        /// 下列路徑**故意排除**（白名單漏列等同被 IsInHardDeniedPath 擋住）：
        /// - SoftwareDistribution\Catroot2：更新授權記錄（catdb / edb）；刪除後需重新下載所有更新。
        /// - SoftwareDistribution\DataStore：Windows Update 履歷與日誌；刪除後需重建 Update 狀態。
        /// - Windows.old：舊版作業系統共存資料夾；清理需由 Disk Cleanup 或設定工具完成，而非白名單
        ///   直刪（誤刪後系統將無法自動回復）。</summary>
        private static List<string> BuildAllowedWindowsCleanerSubtrees()
        {
            var raw = new List<string>();
            if (!string.IsNullOrEmpty(CachedWindowsDir))
            {
                // Only these three subtrees are let through inside the Windows directory. Anything
                // else under it, including other SoftwareDistribution folders, reaches the final
                // deny in IsInHardDeniedPath.
                AddNormalized(raw, Path.Combine(CachedWindowsDir, "Temp"));
                AddNormalized(raw, Path.Combine(CachedWindowsDir, "Minidump"));
                AddNormalized(raw, Path.Combine(CachedWindowsDir, @"SoftwareDistribution\Download"));
            }

            var deduped = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < raw.Count; i++)
            {
                string trimmed = raw[i].TrimEnd('\\');
                if (seen.Add(trimmed)) deduped.Add(trimmed);
            }
            return deduped;
        }

        /// <summary>解析紅色硬黑名單：列出不論情境下都絕不得由安全清理刪除的路徑。
        /// 包含使用者常用資料夾、System32 / SysWOW64 / WinSxS、Program Files，
        /// 以及系統碟的 Recovery / $Recycle.Bin / EFI。</summary>
        private static List<string> BuildHardDeniedRoots()
        {
            var raw = new List<string>();

            // 特殊資料夾（使用者資料、系統目錄與 Program Files）
            AddSpecialFolder(raw, Environment.SpecialFolder.Desktop);
            // Pairs such as Desktop and DesktopDirectory, or Personal and profile\Documents below,
            // may resolve to the same folder. The dedupe pass at the end keeps one entry for each.
            AddSpecialFolder(raw, Environment.SpecialFolder.DesktopDirectory);
            AddSpecialFolder(raw, Environment.SpecialFolder.CommonDesktopDirectory);
            AddSpecialFolder(raw, Environment.SpecialFolder.Personal);
            AddSpecialFolder(raw, Environment.SpecialFolder.CommonDocuments);
            AddSpecialFolder(raw, Environment.SpecialFolder.MyPictures);
            AddSpecialFolder(raw, Environment.SpecialFolder.MyVideos);
            AddSpecialFolder(raw, Environment.SpecialFolder.MyMusic);
            // When System and SystemX86 lie inside the Windows directory, the Windows branch of
            // IsInHardDeniedPath answers first for candidates there, and these entries are never
            // reached.
            AddSpecialFolder(raw, Environment.SpecialFolder.System);
            AddSpecialFolder(raw, Environment.SpecialFolder.SystemX86);
            AddSpecialFolder(raw, Environment.SpecialFolder.ProgramFiles);
            AddSpecialFolder(raw, Environment.SpecialFolder.ProgramFilesX86);

            // 使用者常用資料夾
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                // Both the special-folder location and the default name under the profile are
                // listed. So a redirected Documents folder and the original profile\Documents are
                // each protected.
                AddNormalized(raw, Path.Combine(profile, "Downloads"));
                AddNormalized(raw, Path.Combine(profile, "Desktop"));
                AddNormalized(raw, Path.Combine(profile, "Documents"));
                AddNormalized(raw, Path.Combine(profile, "Pictures"));
                AddNormalized(raw, Path.Combine(profile, "Videos"));
                AddNormalized(raw, Path.Combine(profile, "Music"));
            }

            // 核心系統資料夾
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(winDir))
            {
                // Listed by name as well, so these folders stay covered even if a special-folder
                // lookup above failed and was skipped.
                AddNormalized(raw, Path.Combine(winDir, @"System32"));
                AddNormalized(raw, Path.Combine(winDir, @"SysWOW64"));
                AddNormalized(raw, Path.Combine(winDir, @"WinSxS"));
            }

            // Recovery / $Recycle.Bin / EFI（非使用者常用資料夾但屬於系統關鍵）
            string sysRoot = GetSystemDriveRoot();
            if (!string.IsNullOrEmpty(sysRoot))
            {
                // These sit on the drive root returned by GetSystemDriveRoot, for example
                // C:\Recovery, C:\$Recycle.Bin and C:\EFI.
                AddNormalized(raw, Path.Combine(sysRoot, "Recovery"));
                AddNormalized(raw, Path.Combine(sysRoot, "$Recycle.Bin"));
                AddNormalized(raw, Path.Combine(sysRoot, "EFI"));
            }

            var deduped = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < raw.Count; i++)
            {
                // After this pass, stored entries never end in a backslash. The equality and
                // root-plus-backslash StartsWith tests in IsInHardDeniedPath rely on that.
                string trimmed = raw[i].TrimEnd('\\');
                if (seen.Add(trimmed)) deduped.Add(trimmed);
            }
            return deduped;
        }

        private static void AddSpecialFolder(List<string> list, Environment.SpecialFolder folder)
        {
            // A lookup that throws, or returns an empty, UNC or unresolvable path, only leaves
            // this folder off the list. The other entries still apply.
            try
            {
                string p = Environment.GetFolderPath(folder);
                AddNormalized(list, p);
            }
            catch
            {
                // 個別路徑失敗不影響整體安全機制。
            }
        }

        private static void AddNormalized(List<string> list, string path)
        {
            // Paths that NormalizeFullPath rejects, including UNC and extended-length ones, are
            // skipped without notice. IsInHardDeniedPath refuses such candidates outright, so they
            // need no list entry.
            string normalized = NormalizeFullPath(path);
            if (!string.IsNullOrEmpty(normalized)) list.Add(normalized);
        }

        /// <summary>判斷 trimmedCandidate 是否「等同於」protectedRoot 或為其祖先。
        /// 避免 candidate 本身屬於或包含 protectedRoot（如 %AppData% 整棵樹）。
        /// 呼叫端一律已傳入去尾端反斜線後的正規化路徑，字串接上 `"\\"` 作為子樹前綴比較即可。</summary>
        private static bool IsEqualOrAncestor(string trimmedCandidate, string protectedRoot)
        {
            // Empty arguments return false, so an unresolved cached root never blocks anything.
            if (string.IsNullOrEmpty(trimmedCandidate) || string.IsNullOrEmpty(protectedRoot)) return false;
            if (string.Equals(trimmedCandidate, protectedRoot, StringComparison.OrdinalIgnoreCase)) return true;
            // Only the root itself and its ancestors match, not paths beneath it. Example: with
            // root C:\Users\me, C:\Users is blocked because C:\Users\me starts with C:\Users\,
            // while C:\Users\me\Temp\a.tmp is not matched here.
            return protectedRoot.StartsWith(trimmedCandidate + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>先以文字層截斷 Extended-Length、UNC 與 NT 前綴，再正規化；
        /// FullPath 位於 `%SystemRoot%` 底下時一律視為硬禁刪（不套用允許子樹），其餘交由 IsInHardDeniedPath。</summary>
        public static bool IsInHardDeniedIpcPath(string candidatePath)
        {
            // Same opening as IsInHardDeniedPath, but without the allowed Windows subtrees.
            // C:\Windows\Temp\a.tmp returns true here and false there, and an unparsable path also
            // returns true.
            if (IsExtendedOrUncPath(candidatePath)) return true;
            string normalizedCandidate = NormalizeFullPath(candidatePath);
            if (string.IsNullOrEmpty(normalizedCandidate)) return true;
            string candidateTrimmed = normalizedCandidate.TrimEnd('\\');
            if (!string.IsNullOrEmpty(CachedWindowsDir)
                && (string.Equals(candidateTrimmed, CachedWindowsDir, StringComparison.OrdinalIgnoreCase)
                    || normalizedCandidate.StartsWith(CachedWindowsDir + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            // Paths outside the Windows directory get the full hard-denied check, which normalizes
            // the path again.
            return IsInHardDeniedPath(normalizedCandidate);
        }

        /// <summary>核心硬禁刪檢查。
        ///
        /// 比對模型（採正規化比較，取代 Contains 字串模糊匹配）：
        /// 1. `Windows` 整棵樹：僅放行 CachedAllowedWindowsCleanerSubtrees 之內的
        ///    Temp / SoftwareDistribution\Download / Minidump；
        ///    其餘 Windows 路徑（System32 / WinSxS / SysWOW64 等）一律觸發硬禁刪。
        /// 2. Users / UserProfile / ProgramData / AppData / OneDrive：candidate 等同於或為其祖先 → 硬禁刪；
        ///    OneDrive 子樹內的路徑也一律硬禁刪。
        /// 3. 其他 HardDeniedRoots（Desktop / 使用者資料夾 / Recovery / $Recycle.Bin / EFI 等）：
        ///    candidate 等同、位於其子樹或為其祖先 → 硬禁刪。</summary>
        public static bool IsInHardDeniedPath(string candidatePath)
        {
            // Extended-length and UNC input is refused before normalization, because
            // NormalizeFullPath would return empty for it anyway.
            if (IsExtendedOrUncPath(candidatePath)) return true;

            string normalizedCandidate = NormalizeFullPath(candidatePath);
            // An unparsable path is treated as protected, so errors deny instead of allow.
            if (string.IsNullOrEmpty(normalizedCandidate)) return true;

            string candidateTrimmed = normalizedCandidate.TrimEnd('\\');
            // Every drive root is caught, not only the system drive. For example, D:\ trims to D:,
            // which has length 2 and ends in a colon.
            if (candidateTrimmed.Length <= 2 && candidateTrimmed.EndsWith(":", StringComparison.Ordinal))
            {
                // C:\ → C: 至系統碟根目錄本身指向時，一律硬禁刪。
                return true;
            }

            // 1. Windows 整棵樹：僅允許子樹放行，其餘硬禁刪。
            if (!string.IsNullOrEmpty(CachedWindowsDir)
                && (string.Equals(candidateTrimmed, CachedWindowsDir, StringComparison.OrdinalIgnoreCase)
                    || normalizedCandidate.StartsWith(CachedWindowsDir + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                // A path in the Windows tree always returns from this block, so steps 2 and 3
                // never run for it. Example: C:\Windows\Temp\x.tmp matches Temp and returns false,
                // while C:\Windows\System32\a.dll and C:\Windows itself match nothing and return
                // true.
                var allowed = CachedAllowedWindowsCleanerSubtrees;
                for (int i = 0; i < allowed.Count; i++)
                {
                    string allowedRoot = allowed[i];
                    if (string.Equals(candidateTrimmed, allowedRoot, StringComparison.OrdinalIgnoreCase)
                        || normalizedCandidate.StartsWith(allowedRoot + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }

            // 2. 系統核心層（防止把作業系統或個人資料刪掉）
            if (IsEqualOrAncestor(candidateTrimmed, CachedUsersRootDir)) return true;
            // Like the Users-root line above, these checks block the named roots and every folder
            // above them. Files beneath those roots are left to the later steps and to the
            // caller's containment check.
            if (IsEqualOrAncestor(candidateTrimmed, CachedUserProfileDir)) return true;
            if (IsEqualOrAncestor(candidateTrimmed, CachedProgramDataDir)) return true;
            // AppData 整棵樹（LocalAppData / ApplicationData）絕對禁止。
            if (IsEqualOrAncestor(candidateTrimmed, CachedLocalAppDataDir)) return true;
            if (IsEqualOrAncestor(candidateTrimmed, CachedAppDataDir)) return true;

            // 2.5 OneDrive：刪除會直接形成「雲端檔案遺失」，不屬於本工具職責。
            for (int od = 0; od < CachedOneDriveRoots.Count; od++)
            {
                string odRoot = CachedOneDriveRoots[od];
                // Together, the ancestor and sub-path tests block the OneDrive root, everything
                // above it and everything inside it, unlike the profile and AppData checks above.
                if (IsEqualOrAncestor(candidateTrimmed, odRoot)) return true;
                if (IsSubPathOf(normalizedCandidate, odRoot)) return true;
            }

            // 3. 硬禁刪清單（Desktop / 使用者文件 / $Recycle.Bin 等）
            //    - candidate 作為子樹根本身或為更上層祖先 → 硬禁刪
            //    - candidate 落在某硬黑根目錄之內 → 硬禁刪
            var roots = CachedHardDeniedRoots;
            for (int i = 0; i < roots.Count; i++)
            {
                string root = roots[i];
                // Three tests per root: the candidate is the root, lies inside it, or contains it.
                // Example: with root C:\Recovery, the paths C:\Recovery, C:\Recovery\log.txt and
                // any folder above C:\Recovery all return true.
                if (string.Equals(candidateTrimmed, root, StringComparison.OrdinalIgnoreCase)) return true;
                if (normalizedCandidate.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                if (root.StartsWith(candidateTrimmed + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Reaching here only means no protected root matched. The delete checks still test
            // containment, reparse points, extension and age.
            return false;
        }

        /// <summary>進入點驗證：配合 IsInHardDeniedPath 檢查「根目錄」本身。</summary>
        public static bool CanSafelyCleanDirectory(string dirPath)
        {
            // Whitespace, extended-length, UNC and unparsable directory paths are rejected before
            // any list or file-system lookup.
            if (string.IsNullOrWhiteSpace(dirPath)) return false;
            if (IsExtendedOrUncPath(dirPath)) return false;
            string normalizedDir = NormalizeFullPath(dirPath);
            if (string.IsNullOrEmpty(normalizedDir)) return false;

            if (IsInHardDeniedPath(normalizedDir)) return false;

            // 根目錄本身若為 Reparse Point（例如 junction 把 %Temp% 導向別處），拒絕走訪。
            if (IsReparsePoint(normalizedDir)) return false;
            // IsReparsePoint also answers true when attributes cannot be read, so a missing
            // directory is refused. This walk then checks the directory and each existing parent
            // up to the drive.
            if (HasReparsePointInHierarchy(normalizedDir)) return false;

            return true;
        }

        // ── 用 GetFileAttributesW 安全查詢屬性 ───────────────
        // 不開啟檔案，僅讀屬性；若檔案正處於寫入鎖定狀態（刪除嘗試時常見），此呼叫不會干擾鎖定。
        public static bool IsReparsePoint(string path)
        {
            // Whitespace input is reported as a reparse point, which every caller turns into a
            // refusal.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            try
            {
                uint attrs = GetFileAttributesW(path);
                // Unlike IsExistingReparsePoint, a missing or unreadable path counts as a reparse
                // point here. So a file that vanished before the check is refused, with the link
                // reason.
                if (attrs == INVALID_FILE_ATTRIBUTES)
                {
                    // 取屬性失敗時一律保守視為「可能有風險」，拒絕刪除。
                    return true;
                }

                return (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>僅查自身路徑是否為 Reparse Point；路徑不存在或取屬性失敗時不視為 Reparse Point，
        /// 供 HasReparsePointInHierarchy 逐層走訪父目錄時使用。</summary>
        public static bool IsExistingReparsePoint(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            try
            {
                uint attrs = GetFileAttributesW(path);
                // A missing path answers false, so HasReparsePointInHierarchy can step over levels
                // that do not exist instead of refusing at once. Whitespace input and exceptions
                // still answer true.
                if (attrs == INVALID_FILE_ATTRIBUTES)
                {
                    // 路徑尚未存在 / 取屬性失敗：不視為 Reparse Point。
                    return false;
                }

                return (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>自下而上走訪父目錄，直到根目錄，檢查每一層是否為 Reparse Point。
        /// 防止攻擊者把 `%Temp%` 或 AppCache 底下的某層目錄換成符號連結、把清理程式
        /// 欺騙到系統關鍵目錄上（例如 Windows\System32）。</summary>
        public static bool HasReparsePointInHierarchy(string path)
        {
            // The walk starts from the path itself, so a file that is itself a link is caught too.
            // An unparsable path counts as having a reparse point.
            string normalized = NormalizeFullPath(path);
            if (string.IsNullOrEmpty(normalized)) return true;

            string current = normalized.TrimEnd('\\');

            // 避免無窮迴圈（理論上 Path.GetDirectoryName 會收斂到根）
            int depthGuard = 0;
            // The 128-level limit ends the loop even if GetDirectoryName stopped shortening the
            // string.
            while (!string.IsNullOrEmpty(current) && depthGuard < 128)
            {
                depthGuard++;
                // The drive itself is never queried. Example: C:\Temp\a\b.tmp checks b.tmp, then
                // C:\Temp\a, then C:\Temp; the next parent, C:\, trims to C: and the loop ends.
                if (current.Length <= 2 && current.EndsWith(":", StringComparison.Ordinal)) break;
                if (IsExistingReparsePoint(current)) return true;

                string parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                current = parent.TrimEnd('\\');
            }

            return false;
        }

        // ── 應用程式快取類別的副檔名黑名單 ────────────────────
        /// <summary>判斷檔名末段副檔名是否屬於「絕不可刪除」的使用者資料 / 資料庫 / 憑證類別。
        /// 副檔名比對採「字串結尾」，不採 Contains，避免
        /// `obfuscated.dbexample` 這類名稱被誤拒。</summary>
        public static bool IsExtensionForbiddenForAppCache(string filePath)
        {
            // Empty input, and a path ending in a separator (which has no file name), counts as
            // forbidden.
            if (string.IsNullOrWhiteSpace(filePath)) return true;

            string fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName)) return true;

            // 去除檔名尾端的空白與句點後再判斷副檔名。
            string strippedTail = fileName.TrimEnd(' ', '.');
            // Trailing spaces and dots are stripped first, so "report.pdf." and "report.pdf  " are
            // both judged as .pdf. A name made only of dots or spaces is forbidden.
            if (string.IsNullOrEmpty(strippedTail)) return true;

            // 資料庫 / Journal 配對檔：`xxx.db-wal` / `xxx.sqlite-shm` / `xxx.ldb-journal`
            // 不論主檔是什麼副檔名，只要出現這些後綴一律視為資料庫配對檔，禁止一般快取清理。
            if (strippedTail.EndsWith("-wal", StringComparison.OrdinalIgnoreCase)
                || strippedTail.EndsWith("-shm", StringComparison.OrdinalIgnoreCase)
                || strippedTail.EndsWith("-journal", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The companion suffixes are tested before this call because GetExtension returns
            // .db-wal for data.db-wal, and the set does not contain that.
            string fileExt = Path.GetExtension(strippedTail);
            // A name with no extension, such as cache_0001, is allowed.
            if (string.IsNullOrEmpty(fileExt)) return false;

            // Exact set lookup that ignores case: photo.PDF is forbidden, while cache.dbexample,
            // whose extension is .dbexample, is not.
            return ForbiddenAppCacheExtensions.Contains(fileExt);
        }

        // ── 暫存檔寬限期 ──────────────────────
        /// <summary>判斷暫存檔是否「仍處於近期操作狀態」：
        /// LastWriteTime 距今小於 graceMinutes 分鐘即視為仍處於作用期間。</summary>
        public static bool IsFreshTempFile(DateTime lastWriteTimeUtc, DateTime utcNow, int graceMinutes)
        {
            // Uses a strict less-than. With a grace of 10, a file written 9.5 minutes ago is fresh
            // and one written exactly 10 minutes ago is not. A write time later than utcNow gives
            // a negative span, which counts as fresh for any grace of zero or more.
            return (utcNow - lastWriteTimeUtc).TotalMinutes < graceMinutes;
        }

        /// <summary>供需要傳 LastWriteTime + CreationTime 的呼叫端使用。
        /// 取兩者較新者，落在 grace 內即視為仍處於作用期間。進：兩個時間點 + 參考 UTC 現在 + grace 分鐘數。</summary>
        public static bool IsFreshTempFile(DateTime lastWriteTimeUtc, DateTime creationTimeUtc, DateTime utcNow, int graceMinutes)
        {
            // Only Local values are converted. Utc and Unspecified values are taken as UTC as they
            // stand, and utcNow is never converted, so callers must pass a UTC time.
            DateTime lwUtc = lastWriteTimeUtc.Kind == DateTimeKind.Local
                ? lastWriteTimeUtc.ToUniversalTime()
                : lastWriteTimeUtc;
            DateTime crUtc = creationTimeUtc.Kind == DateTimeKind.Local
                ? creationTimeUtc.ToUniversalTime()
                : creationTimeUtc;
            // Example: a file written 30 minutes ago but created 3 minutes ago uses the newer
            // creation time, so it stays fresh under a 10-minute grace.
            long newest = Math.Max(lwUtc.Ticks, crUtc.Ticks);
            DateTime effective = new DateTime(newest, DateTimeKind.Utc);
            return (utcNow - effective).TotalMinutes < graceMinutes;
        }

        // ── 整合各道防線的刪檔前總檢查 ────────────────────────
        // isAppCacheCategory 表示「是否啟用應用程式快取副檔名黑名單」；
        // 硬黑名單則不論分類一律先檢查。
        /// <param name="rejectReason">輸出失敗原因，用於稽核 JSON（例如「受保護的資料庫、憑證或文件副檔名」）。</param>
        public static bool CanSafelyDeleteFile(
            string filePath,
            string allowedRoot,
            bool isAppCacheCategory,
            bool applyFreshTempGrace,
            DateTime utcNow,
            out string rejectReason)
        {
            // Every return path leaves the out parameter set; only refusals give it text.
            rejectReason = string.Empty;

            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(allowedRoot))
            {
                rejectReason = "路徑為空";
                return false;
            }

            string normalizedFile = NormalizeFullPath(filePath);
            string normalizedRoot = NormalizeFullPath(allowedRoot);
            if (string.IsNullOrEmpty(normalizedFile) || string.IsNullOrEmpty(normalizedRoot))
            {
                rejectReason = "路徑無效";
                return false;
            }

            // 防線 1：硬黑名單（任何分類都先檢查一次）
            if (IsInHardDeniedPath(normalizedFile))
            {
                // The hard-denied check runs before containment, so a protected file is refused
                // even when allowedRoot encloses it. Example: with allowedRoot C:\, the file
                // C:\Windows\System32\x.dll is still refused.
                rejectReason = "命中系統或個人重要資料夾保護區";
                return false;
            }

            // 防線 2：白名單前綴
            if (!IsSubPathOf(normalizedFile, normalizedRoot))
            {
                // The root itself passes this test, because IsSubPathOf counts equality as inside.
                rejectReason = "檔案超出允許清理目錄範圍";
                return false;
            }

            // 防線 3：檢查所有父層是否被替換成 Reparse Point（符號連結 / 掛載點 / junction）
            if (IsReparsePoint(normalizedFile)
                || HasReparsePointInHierarchy(normalizedFile))
            {
                // IsReparsePoint also refuses a file whose attributes cannot be read, including
                // one already deleted, so that case is reported with this reason too.
                rejectReason = "略過符號連結或掛載點";
                return false;
            }

            // 防線 4：副檔名黑名單（僅適用於應用程式快取類別）
            if (isAppCacheCategory && IsExtensionForbiddenForAppCache(normalizedFile))
            {
                // The extension list applies only when the caller marks the category as
                // application cache. Other categories may remove .db or .pdf files that passed the
                // earlier checks.
                rejectReason = "受保護的資料庫、憑證或文件副檔名";
                return false;
            }

            // 防線 5：寬限期檢查（LastWriteTime + CreationTime）。
            if (applyFreshTempGrace)
            {
                try
                {
                    // Times are read only when the grace flag is set. The ten-minute window is
                    // fixed in the call below and is not taken from a parameter.
                    DateTime lw = File.GetLastWriteTimeUtc(normalizedFile);
                    DateTime cr = File.GetCreationTimeUtc(normalizedFile);
                    if (IsFreshTempFile(lw, cr, utcNow, 10))
                    {
                        rejectReason = "10 分鐘內剛建立或修改之暫存檔，自動保留";
                        return false;
                    }
                }
                catch
                {
                    // 取得時間失敗時保守拒絕。
                    rejectReason = "無法讀取檔案時間";
                    return false;
                }
            }

            // True only after every enabled check passes. Nothing is deleted here, so the file can
            // still change before the caller acts on the result.
            return true;
        }

        // ── 「已驗證根」路徑守門員 ────────────────
        // 對於呼叫端已自行驗證為安全的根目錄，改走此重載：
        // 仍做「不在硬黑名單內 + 是該根的子路徑 + 無 Reparse Point」檢查；
        // 副檔名黑名單與 10 分鐘 Fresh 保護則可依參數選擇是否啟用。
        /// <param name="verifiedRoot">呼叫端已自行完整驗證（不在硬黑名單內）的根目錄；若無法明確驗證則請改用 CanSafelyDeleteFile。</param>
        /// <param name="enforceNoUserDataExtensions">設為 false 可略過 .docx/.pdf/.db... 等須禁用副檔名檔的檢查。</param>
        /// <param name="enforceMinAge">false 時略過 10 分鐘內 LastWriteTime/CreationTime 的 Fresh 擋刪。</param>
        public static bool CanSafelyDeleteFileInVerifiedRoot(
            string filePath,
            string verifiedRoot,
            bool enforceNoUserDataExtensions,
            bool enforceMinAge,
            DateTime utcNow,
            out string rejectReason)
        {
            // Same checks in the same order as CanSafelyDeleteFile. Only the extension and age
            // steps are optional, and the hard-denied check runs whatever the caller says about
            // verifiedRoot.
            rejectReason = string.Empty;

            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(verifiedRoot))
            {
                rejectReason = "路徑為空";
                return false;
            }

            string normalizedFile = NormalizeFullPath(filePath);
            string normalizedRoot = NormalizeFullPath(verifiedRoot);
            if (string.IsNullOrEmpty(normalizedFile) || string.IsNullOrEmpty(normalizedRoot))
            {
                rejectReason = "路徑無效";
                return false;
            }

            // 防線 1：即便呼叫端已驗證為安全根，仍永遠先經硬黑名單確認（防守深度）。
            if (IsInHardDeniedPath(normalizedFile))
            {
                rejectReason = "命中系統或個人重要資料夾保護區";
                return false;
            }

            // 防線 2：確實是該 `verifiedRoot` 的子路徑（或等同於它）。
            if (!IsSubPathOf(normalizedFile, normalizedRoot))
            {
                rejectReason = "檔案超出允許清理目錄範圍";
                return false;
            }

            // 防線 3：檢查父層是否被換成 Reparse Point（符號連結 / 掛載點 / junction）。
            if (IsReparsePoint(normalizedFile) || HasReparsePointInHierarchy(normalizedFile))
            {
                rejectReason = "略過符號連結或掛載點";
                return false;
            }

            // 防線 4（可選）：副檔名黑名單（資料庫 / 憑證 / 使用者文件類別）。
            if (enforceNoUserDataExtensions && IsExtensionForbiddenForAppCache(normalizedFile))
            {
                rejectReason = "受保護的資料庫、憑證或文件副檔名";
                return false;
            }

            // 防線 5（可選）：寬限期（由 `enforceMinAge` 控制）。
            if (enforceMinAge)
            {
                try
                {
                    DateTime lw = File.GetLastWriteTimeUtc(normalizedFile);
                    DateTime cr = File.GetCreationTimeUtc(normalizedFile);
                    // Same fixed ten-minute window as CanSafelyDeleteFile, based on the newer of
                    // the write and creation times.
                    if (IsFreshTempFile(lw, cr, utcNow, 10))
                    {
                        rejectReason = "10 分鐘內剛建立或修改之暫存檔，自動保留";
                        return false;
                    }
                }
                catch
                {
                    // As in CanSafelyDeleteFile, an unreadable time refuses the file instead of
                    // assuming it is old.
                    rejectReason = "無法讀取檔案時間";
                    return false;
                }
            }

            return true;
        }

        /// <summary>簡化重載：不需要拒絕原因時使用。</summary>
        public static bool CanSafelyDeleteFileInVerifiedRoot(
            string filePath,
            string verifiedRoot,
            bool enforceNoUserDataExtensions,
            bool enforceMinAge,
            DateTime utcNow)
        {
            // Discards the reason through out _. The checks and their order are unchanged.
            return CanSafelyDeleteFileInVerifiedRoot(filePath, verifiedRoot, enforceNoUserDataExtensions, enforceMinAge, utcNow, out _);
        }
    }
}
