/*
 * Builds a list of sign-in programs from three registry Run keys and the per-user and all-users
 * startup folders. It first loads the names marked off under the matching StartupApproved keys so
 * those entries are skipped. Each surviving entry goes through BuildStartupItem. That step pulls
 * an executable path out of the raw command with ExtractExecutablePath and its system-folder
 * fallbacks, or out of a .lnk target read over COM. It then sets the orphan flags, asks
 * TaiwanSafeWhitelist whether the entry is protected, and otherwise runs the bloat keyword check.
 * Read failures become warning strings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    public partial class StartupScanner
    {
        /// <summary>
        /// Passed to IPersistFile.Load so the .lnk file is opened read-only.
        /// </summary>
        private const int STGM_READ = 0;
        /// <summary>
        /// Second-try flag for IShellLinkW.GetPath that asks for the stored raw path, which may
        /// still hold environment variables.
        /// </summary>
        private const uint SLGP_RAWPATH = 0x00000004;
        /// <summary>
        /// Capacity of the StringBuilder given to GetPath; the same number is passed as the buffer
        /// size so the two always agree.
        /// </summary>
        private const int MaxShortcutPathChars = 4096;

        /// <summary>
        /// Matches a scheme prefix such as "ms-settings:" but also "C:", which is why
        /// IsUriSchemePath rules out drive letters before using it.
        /// </summary>
        private static readonly Regex UriSchemeRegex = new Regex(@"^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.Compiled);
        /// <summary>
        /// Matches a %NAME% token still left after expansion, meaning the variable is undefined
        /// here and the path cannot be checked on disk.
        /// </summary>
        private static readonly Regex UnresolvedEnvVarRegex = new Regex(@"%[^%\s]+%", RegexOptions.Compiled);
        /// <summary>
        /// Host programs whose first token alone identifies the executable, so
        /// ExtractExecutablePath ignores their arguments; both bare and .exe spellings are listed
        /// because the lookup is by exact file name.
        /// </summary>
        private static readonly HashSet<string> BuiltInHostCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cmd", "cmd.exe",
            "powershell", "powershell.exe",
            "pwsh", "pwsh.exe",
            "wscript", "wscript.exe",
            "cscript", "cscript.exe",
            "rundll32", "rundll32.exe",
            "mshta", "mshta.exe",
            "explorer", "explorer.exe",
            "regsvr32", "regsvr32.exe",
            "msiexec", "msiexec.exe"
        };

        /// <summary>
        /// Keywords for IsUserWantedOptInApp; each also appears in KnownBloatKeywords, so these
        /// entries are reported as bloat and as opt-in at once.
        /// </summary>
        private static readonly string[] OptInUserAppKeywords =
        {
            "Spotify", "Steam", "Discord", "Skype"
        };

        /// <summary>
        /// Case-insensitive substrings tested by CheckKnownBloat against the display name plus the
        /// executable file name.
        /// </summary>
        private static readonly string[] KnownBloatKeywords =
        {
            "IgfxTray",
            "HotKeysCmds",
            "AdobeAAMUpdater",
            "AdobeCS6ServiceManager",
            "AdobeGCInvoker",
            "SwitchBoard",
            "RaidCall",
            "Intel Driver & Support Assistant",
            "Autodesk Desktop App",
            "CCXProcess",
            "Opera Browser Assistant",
            "BingWallpaper",
            "Spotify",
            "Steam",
            "Discord",
            "EpicGamesLauncher",
            "Skype",
            "uTorrent",
            "BitTorrent",
            "iTunesHelper",
            "OneDriveSetup"
        };

        /// <summary>
        /// Extensions ExtractExecutablePath looks for inside an unquoted command to find where the
        /// program path ends.
        /// </summary>
        private static readonly string[] ExecutableExtensions =
        {
            ".exe", ".com", ".bat", ".cmd", ".vbs", ".msc", ".ps1"
        };

        /// <summary>
        /// Items come out in scan order: HKCU Run, HKLM Run, HKLM WOW6432Node Run, user startup
        /// folder, then common startup folder. Each Id is prefixed with its location type, so equal
        /// names in different places stay distinct. warnings may be null; failures are then dropped
        /// silently.
        /// </summary>
        public List<StartupItem> Scan(List<string> warnings)
        {
            var items = new List<StartupItem>();

            // All disabled sets are loaded before scanning; each is paired below with the Run key
            // or folder it governs.
            var hkcuDisabled = LoadDisabledStartupApproved(
                Registry.CurrentUser,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
            var hklmDisabled = LoadDisabledStartupApproved(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
            var hklm32Disabled = LoadDisabledStartupApproved(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32");
            var hkcuFolderDisabled = LoadDisabledStartupApproved(
                Registry.CurrentUser,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder");
            var commonFolderDisabled = LoadDisabledStartupApproved(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder");

            // HKCU entries are marked as not needing admin rights; both HKLM keys and the common
            // folder pass true.
            ScanRegistryRun(
                Registry.CurrentUser,
                "HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKCU_Run",
                false,
                hkcuDisabled,
                items,
                warnings);

            ScanRegistryRun(
                Registry.LocalMachine,
                "HKLM",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM_Run",
                true,
                hklmDisabled,
                items,
                warnings);

            ScanRegistryRun(
                Registry.LocalMachine,
                "HKLM",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM_Run32",
                true,
                hklm32Disabled,
                items,
                warnings);

            // Startup folders are matched against the StartupFolder sets by full file name
            // including the extension.
            ScanStartupFolder(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "UserStartupFolder",
                false,
                hkcuFolderDisabled,
                items,
                warnings);

            ScanStartupFolder(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                "CommonStartupFolder",
                true,
                commonFolderDisabled,
                items,
                warnings);

            return items;
        }

        /// <summary>
        /// Returns the value names whose binary data has the low bit of the first byte set. A
        /// missing key or any read error yields whatever was gathered so far, possibly an empty
        /// set, and never throws.
        /// </summary>
        private static HashSet<string> LoadDisabledStartupApproved(RegistryKey root, string subKeyPath)
        {
            var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var key = root.OpenSubKey(subKeyPath, false))
                {
                    if (key == null)
                    {
                        return disabled;
                    }

                    foreach (var valueName in key.GetValueNames())
                    {
                        // Values that are not REG_BINARY come back as non-byte[] and are ignored,
                        // as are empty arrays.
                        var data = key.GetValue(valueName) as byte[];
                        if (data != null && data.Length > 0 && (data[0] & 0x01) == 0x01)
                        {
                            disabled.Add(valueName);
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return disabled;
        }

        private static void ScanRegistryRun(
            RegistryKey root,
            string hiveName,
            string subKeyPath,
            string locationType,
            bool requiresAdmin,
            HashSet<string> disabledSet,
            List<StartupItem> output,
            List<string> warnings)
        {
            try
            {
                using (var runKey = root.OpenSubKey(subKeyPath, false))
                {
                    if (runKey == null)
                    {
                        return;
                    }

                    foreach (var valueName in runKey.GetValueNames())
                    {
                        // Names are compared case-insensitively because the set was built with
                        // OrdinalIgnoreCase.
                        if (disabledSet != null && disabledSet.Contains(valueName))
                        {
                            continue;
                        }

                        var valueObj = runKey.GetValue(valueName);
                        // Non-string data is turned into text through ToString; a missing value
                        // becomes an empty command.
                        var command = valueObj == null ? string.Empty : valueObj.ToString();
                        // An entry is dropped only when both name and command are blank, so a
                        // default (unnamed) value that holds a command is still listed.
                        if (string.IsNullOrWhiteSpace(valueName) && string.IsNullOrWhiteSpace(command))
                        {
                            continue;
                        }

                        // Registry items carry hive and subkey but no file path; folder items
                        // below do the reverse.
                        var item = BuildStartupItem(
                            locationType + ":" + valueName,
                            valueName,
                            locationType,
                            hiveName,
                            subKeyPath,
                            string.Empty,
                            command,
                            requiresAdmin);

                        output.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the scan of this key after a single warning; items added
                // before the failure stay in output.
                if (warnings != null)
                {
                    warnings.Add($"讀取開機項目 {hiveName}\\{subKeyPath} 略過：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Only .lnk and .url files produce items; other files in the folder are passed over.
        /// </summary>
        private static void ScanStartupFolder(
            string folderPath,
            string locationType,
            bool requiresAdmin,
            HashSet<string> disabledSet,
            List<StartupItem> output,
            List<string> warnings)
        {
            // A missing folder is a normal case and adds no warning.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                foreach (var file in Directory.GetFiles(folderPath))
                {
                    var fileName = Path.GetFileName(file);
                    // desktop.ini is the folder's own settings file, not a startup entry.
                    if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (disabledSet != null && disabledSet.Contains(fileName))
                    {
                        continue;
                    }

                    var name = Path.GetFileNameWithoutExtension(file);
                    var ext = Path.GetExtension(file) ?? string.Empty;
                    var isShortcut = string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase);
                    var isInternetShortcut = string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase);

                    if (isShortcut || isInternetShortcut)
                    {
                        var command = file;
                        string target = null;
                        // Only .lnk files are resolved. When resolution fails, the shortcut path
                        // itself is the command, so ExtractExecutablePath later works on the .lnk
                        // path.
                        if (string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            target = ResolveShortcutTarget(file);
                            if (!string.IsNullOrEmpty(target))
                            {
                                command = target;
                            }
                        }

                        // The display name drops the extension, while the Id and the disabled
                        // lookup keep it.
                        var item = BuildStartupItem(
                            locationType + ":" + fileName,
                            name,
                            locationType,
                            string.Empty,
                            string.Empty,
                            file,
                            command,
                            requiresAdmin);

                        // An internet shortcut is never reported as an orphan while the .url file
                        // itself exists, overriding whatever BuildStartupItem derived from it.
                        if (string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                        {
                            item.TargetExists = true;
                            item.IsOrphan = false;
                        }

                        output.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null)
                {
                    warnings.Add($"讀取啟動資料夾 {folderPath} 略過：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies the location data into a StartupItem, then derives ExecutablePath, the orphan
        /// flags, and the protected or bloat flags from the command.
        /// </summary>
        private static StartupItem BuildStartupItem(
            string id,
            string name,
            string locationType,
            string hive,
            string subKey,
            string filePath,
            string command,
            bool requiresAdmin)
        {
            var item = new StartupItem
            {
                Id = id,
                Name = name,
                LocationType = locationType,
                RegistryHive = hive,
                RegistrySubKey = subKey,
                FilePath = filePath,
                Command = command,
                RequiresAdmin = requiresAdmin
            };

            var executablePath = ExtractExecutablePath(command);
            item.ExecutablePath = executablePath;

            // An empty executable path counts as present, so unparsable commands are never flagged
            // as orphans.
            if (!string.IsNullOrEmpty(executablePath))
            {
                // Paths that cannot be checked reliably, such as URIs, unexpanded variables or
                // non-fixed drives, are assumed to exist rather than reported missing.
                if (ShouldSkipOrphanCheck(executablePath))
                {
                    item.TargetExists = true;
                    item.IsOrphan = false;
                }
                else
                {
                    item.TargetExists = File.Exists(executablePath);
                    item.IsOrphan = !item.TargetExists;
                }
            }
            else
            {
                item.TargetExists = true;
                item.IsOrphan = false;
            }

            // The name is passed in both of the first two slots, and the third argument joins the
            // raw command and the extracted path so either can match.
            var whitelist = PelviMex.Core.Safety.TaiwanSafeWhitelist.Check(name, name, command + " " + executablePath);
            // Protection wins over the bloat check: a protected entry always has IsKnownBloat
            // false.
            if (whitelist.IsProtected)
            {
                item.IsProtected = true;
                item.ProtectedReason = whitelist.Reason;
                item.IsKnownBloat = false;
            }
            else
            {
                item.IsProtected = false;
                item.IsKnownBloat = CheckKnownBloat(name, executablePath);
            }

            return item;
        }

        /// <summary>
        /// Returns true for text that starts with a URI scheme, and false for drive-rooted paths
        /// like "C:\x", "C:/x" or a bare "C:", which the scheme regex would otherwise accept.
        /// </summary>
        private static bool IsUriSchemePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var trimmed = path.Trim();

            if (trimmed.Length >= 3 && char.IsLetter(trimmed[0]) && trimmed[1] == ':' &&
                (trimmed[2] == '\\' || trimmed[2] == '/'))
            {
                return false;
            }

            if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':')
            {
                return false;
            }

            return UriSchemeRegex.IsMatch(trimmed);
        }

        /// <summary>
        /// Returns true whenever a File.Exists result could be misleading: blank input, URI
        /// schemes, leftover %VAR% tokens, paths SafePathGuard.IsExtendedOrUncPath accepts, bare
        /// names with no separator, rootless paths, drives that are not DriveType.Fixed, or any
        /// error while inspecting the drive.
        /// </summary>
        public static bool ShouldSkipOrphanCheck(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return true;
            }

            if (IsUriSchemePath(exePath))
            {
                return true;
            }

            if (UnresolvedEnvVarRegex.IsMatch(exePath))
            {
                return true;
            }

            if (Safety.SafePathGuard.IsExtendedOrUncPath(exePath))
            {
                return true;
            }

            // A bare name like "notepad.exe" has no folder to check, so it is not judged missing.
            if (exePath.IndexOf('\\') < 0 && exePath.IndexOf('/') < 0)
            {
                return true;
            }

            try
            {
                var root = Path.GetPathRoot(exePath);
                if (string.IsNullOrEmpty(root))
                {
                    return true;
                }

                // Removable, network and optical drives may simply be offline, so a missing file
                // there is not treated as an orphan.
                var drive = new DriveInfo(root);
                if (drive.DriveType != DriveType.Fixed)
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches keywords as case-insensitive substrings of either the display name or the
        /// executable's file name; for example name "Discord Update" returns true.
        /// </summary>
        public static bool IsUserWantedOptInApp(string name, string exePath)
        {
            var fileName = GetSafeFileName(exePath);
            var display = name ?? string.Empty;

            for (var i = 0; i < OptInUserAppKeywords.Length; i++)
            {
                var keyword = OptInUserAppKeywords[i];
                if ((!string.IsNullOrEmpty(display) && display.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(fileName) && fileName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins name and file name with a space and looks for any keyword inside it. For example,
        /// name "Updater" with path "C:\Apps\SteamService.exe" gives "Updater SteamService.exe",
        /// which contains "Steam" and so returns true.
        /// </summary>
        public static bool CheckKnownBloat(string name, string exePath)
        {
            var fileName = GetSafeFileName(exePath);
            var combined = (name ?? string.Empty) + " " + fileName;
            // "igfxpers" is tested on its own before the keyword list.
            if (combined.IndexOf("igfxpers", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            for (var i = 0; i < KnownBloatKeywords.Length; i++)
            {
                if (combined.IndexOf(KnownBloatKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns only the file-name part of a path, or an empty string for blank input or when
        /// Path.GetFileName throws on invalid characters.
        /// </summary>
        private static string GetSafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFileName(path.Trim()) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a raw startup command into a program path through an ordered series of tries: a
        /// quoted first token, a URI up to its first whitespace, a known host command, the longest
        /// prefix ending in an executable extension, probing for a path before " /" or " -"
        /// arguments, and finally the first token. Each result passes through
        /// ResolveSystemExeFallback, and blank input returns an empty string.
        /// </summary>
        public static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return string.Empty;
            }

            // Environment variables are expanded first so later File.Exists checks see real paths;
            // undefined variables stay as %NAME%.
            var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            if (string.IsNullOrWhiteSpace(expanded))
            {
                return string.Empty;
            }

            // "\"C:\Program Files\App\app.exe\" --min" returns the text between the quotes;
            // endQuote > 1 skips an empty pair "\"\"", which falls through to the other tries.
            if (expanded.StartsWith("\"", StringComparison.Ordinal))
            {
                var endQuote = expanded.IndexOf('"', 1);
                if (endQuote > 1)
                {
                    return ResolveSystemExeFallback(expanded.Substring(1, endQuote - 1).Trim());
                }
            }

            // "ms-settings:startupapps arg" returns "ms-settings:startupapps".
            if (IsUriSchemePath(expanded))
            {
                var uriSplit = expanded.IndexOfAny(new[] { ' ', '\t' });
                if (uriSplit <= 0)
                {
                    return expanded.Trim();
                }

                return expanded.Substring(0, uriSplit).Trim();
            }

            // The first token stops at a space or tab, so an unquoted path with spaces is cut
            // short here; the extension search below handles that case.
            var spaceIndex = expanded.IndexOfAny(new[] { ' ', '\t' });
            var firstToken =
                (spaceIndex > 0 ? expanded.Substring(0, spaceIndex) : expanded)
                .Trim()
                .Trim('"');

            var withoutSlash = firstToken;
            // Cuts switches glued to the program, so "cmd/c" becomes "cmd"; a slash at position 0
            // is left alone.
            var slashIndex = withoutSlash.IndexOf('/');
            if (slashIndex > 0)
            {
                withoutSlash = withoutSlash.Substring(0, slashIndex);
            }

            var fileNameOnly = GetSafeFileName(withoutSlash);
            // "rundll32.exe shell32.dll,Control" yields rundll32.exe, and "cmd /c x" yields
            // cmd.exe, each then looked up in the system folders.
            if (!string.IsNullOrEmpty(fileNameOnly) && BuiltInHostCommands.Contains(fileNameOnly))
            {
                var host = withoutSlash;
                if (!fileNameOnly.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    host += ".exe";
                }

                return ResolveSystemExeFallback(host);
            }

            // Every occurrence of every extension that ends at a boundary gives a candidate made
            // of the whole text from the start up to that point.
            var candidates = new List<string>();
            for (var i = 0; i < ExecutableExtensions.Length; i++)
            {
                var ext = ExecutableExtensions[i];
                var searchStart = expanded.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                while (searchStart >= 0)
                {
                    var endExclusive = searchStart + ext.Length;
                    // Boundaries are end of text, whitespace, a quote, a comma, a slash or a dash;
                    // an extension followed by other characters, as in "app.exeX", is not a
                    // boundary.
                    var isBoundary = endExclusive == expanded.Length ||
                                     char.IsWhiteSpace(expanded[endExclusive]) ||
                                     expanded[endExclusive] == '"' ||
                                     expanded[endExclusive] == ',' ||
                                     expanded[endExclusive] == '/' ||
                                     expanded[endExclusive] == '-';

                    if (isBoundary)
                    {
                        var candidate = expanded.Substring(0, endExclusive).Trim().Trim('"');
                        if (!string.IsNullOrEmpty(candidate))
                        {
                            candidates.Add(candidate);
                        }
                    }

                    searchStart = expanded.IndexOf(ext, endExclusive, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (candidates.Count > 0)
            {
                // Longest first, so for "C:\My.exe Tools\run.exe /s" the candidate "C:\My.exe
                // Tools\run.exe" is tried before "C:\My.exe", and the first one found on disk
                // wins.
                candidates.Sort((a, b) => b.Length.CompareTo(a.Length));
                for (var i = 0; i < candidates.Count; i++)
                {
                    var fallback = ResolveSystemExeFallback(candidates[i]);
                    try
                    {
                        if (!string.IsNullOrEmpty(fallback) && File.Exists(fallback))
                        {
                            return fallback;
                        }
                    }
                    catch
                    {
                        // continue
                    }
                }

                // When no candidate exists on disk, the longest is returned, which
                // BuildStartupItem then reports as an orphan unless the orphan check is skipped.
                return ResolveSystemExeFallback(candidates[0]);
            }

            // Reached only for path-like text with no known extension, such as "C:\Tools\agent
            // -start".
            if (expanded.IndexOf('\\') >= 0 || expanded.IndexOf('/') >= 0)
            {
                // The earlier of " /" and " -" marks where arguments start; for "C:\Tools\agent
                // -start" that gives "C:\Tools\agent", which matches if agent or agent.exe exists.
                var argStart = expanded.IndexOf(" /", StringComparison.Ordinal);
                var dashArgStart = expanded.IndexOf(" -", StringComparison.Ordinal);
                var splitAt = -1;
                if (argStart > 0 && dashArgStart > 0)
                {
                    splitAt = Math.Min(argStart, dashArgStart);
                }
                else if (argStart > 0)
                {
                    splitAt = argStart;
                }
                else if (dashArgStart > 0)
                {
                    splitAt = dashArgStart;
                }

                if (splitAt > 0)
                {
                    var pathBeforeArg = expanded.Substring(0, splitAt).Trim().Trim('"');
                    var exeBeforeArg = TryAppendExeIfExists(pathBeforeArg);
                    if (!string.IsNullOrEmpty(exeBeforeArg))
                    {
                        return ResolveSystemExeFallback(exeBeforeArg);
                    }
                }

                // Next the whole line is tried as one path, covering unquoted paths with spaces
                // and no arguments.
                var wholeLine = expanded.Trim().Trim('"');
                var wholeExe = TryAppendExeIfExists(wholeLine);
                if (!string.IsNullOrEmpty(wholeExe))
                {
                    return ResolveSystemExeFallback(wholeExe);
                }

                var tokenExe = TryAppendExeIfExists(firstToken);
                if (!string.IsNullOrEmpty(tokenExe))
                {
                    return ResolveSystemExeFallback(tokenExe);
                }
            }

            // Last resort: the first token, either resolved in the system folders or returned as
            // is.
            return ResolveSystemExeFallback(firstToken);
        }

        /// <summary>
        /// Returns the candidate when it exists, else candidate + ".exe" when it has no extension
        /// and that file exists, else an empty string; file-system exceptions count as not found.
        /// </summary>
        private static string TryAppendExeIfExists(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return string.Empty;
            }

            try
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                if (!Path.HasExtension(candidate) && File.Exists(candidate + ".exe"))
                {
                    return candidate + ".exe";
                }
            }
            catch
            {
                // ignore
            }

            return string.Empty;
        }

        /// <summary>
        /// Never returns a different path unless that path exists; otherwise the candidate comes
        /// back unchanged.
        /// </summary>
        private static string ResolveSystemExeFallback(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return string.Empty;
            }

            // Bare names are searched in System32, then System32\WindowsPowerShell\v1.0, then the
            // Windows folder, each time trying the name as is and then with ".exe" added when it
            // has no extension.
            if (candidate.IndexOf('\\') < 0 && candidate.IndexOf('/') < 0)
            {
                var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (!string.IsNullOrEmpty(system32))
                {
                    var direct = Path.Combine(system32, candidate);
                    if (File.Exists(direct))
                    {
                        return direct;
                    }

                    if (!Path.HasExtension(candidate) && File.Exists(direct + ".exe"))
                    {
                        return direct + ".exe";
                    }

                    // This is how a bare "powershell" or "powershell.exe" can resolve when
                    // System32 itself does not hold it.
                    var psWindir = Path.Combine(system32, "WindowsPowerShell\\v1.0\\" + candidate);
                    if (File.Exists(psWindir))
                    {
                        return psWindir;
                    }

                    if (!Path.HasExtension(candidate) && File.Exists(psWindir + ".exe"))
                    {
                        return psWindir + ".exe";
                    }
                }

                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(windows))
                {
                    var winDir = Path.Combine(windows, candidate);
                    if (File.Exists(winDir))
                    {
                        return winDir;
                    }

                    if (!Path.HasExtension(candidate) && File.Exists(winDir + ".exe"))
                    {
                        return winDir + ".exe";
                    }
                }
            }
            else
            {
                // Names with a folder part are only checked in place, with ".exe" appended if
                // needed.
                var appended = TryAppendExeIfExists(candidate);
                if (!string.IsNullOrEmpty(appended))
                {
                    return appended;
                }
            }

            return candidate;
        }

        /// <summary>
        /// The methods must stay in this exact order because COM calls them by vtable slot; only
        /// GetPath is used here.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so ResolveShortcutTarget can
            /// fall back to the raw path; the other methods throw on a failing HRESULT.
            /// </summary>
            [PreserveSig]
            int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out ushort pwHotkey);
            void SetHotkey(ushort wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Returns the target path stored in a .lnk file, or an empty string for a blank or missing
        /// path, a load failure or an empty target. The COM object is always released in finally.
        /// </summary>
        public static string ResolveShortcutTarget(string lnkPath)
        {
            if (string.IsNullOrWhiteSpace(lnkPath))
            {
                return string.Empty;
            }

            try
            {
                if (!File.Exists(lnkPath))
                {
                    return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }

            object coClassInstance = null;
            try
            {
                // Both interfaces are taken from the same object and must be checked, because as
                // returns null when the interface is not available.
                coClassInstance = new ShellLinkCoClass();
                var persist = coClassInstance as System.Runtime.InteropServices.ComTypes.IPersistFile;
                var shellLink = coClassInstance as IShellLinkW;

                if (persist == null || shellLink == null)
                {
                    return string.Empty;
                }

                // Load must come before GetPath; without it the link has no target to report.
                persist.Load(lnkPath, STGM_READ);

                var sb = new StringBuilder(MaxShortcutPathChars);
                var resolved = string.Empty;

                // Only an HRESULT of 0 with text counts as success; other success codes are
                // treated as no result.
                var hr = shellLink.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                if (hr == 0 && sb.Length > 0)
                {
                    resolved = sb.ToString().Trim();
                }

                if (string.IsNullOrEmpty(resolved))
                {
                    // The buffer is cleared so leftover text from the first call cannot be
                    // mistaken for a result.
                    sb.Length = 0;
                    var hrRaw = shellLink.GetPath(sb, sb.Capacity, IntPtr.Zero, SLGP_RAWPATH);
                    if (hrRaw == 0 && sb.Length > 0)
                    {
                        resolved = sb.ToString().Trim();
                    }
                }

                if (string.IsNullOrEmpty(resolved))
                {
                    return string.Empty;
                }

                // Expansion is needed because the raw path may contain environment variables.
                resolved = Environment.ExpandEnvironmentVariables(resolved).Trim();
                if (string.IsNullOrEmpty(resolved))
                {
                    return string.Empty;
                }

                // Relative targets are resolved against the shortcut's own folder, and GetFullPath
                // folds any ".." segments; URIs and text still holding %VAR% are left as they are.
                if (!Path.IsPathRooted(resolved) && !IsUriSchemePath(resolved) && !UnresolvedEnvVarRegex.IsMatch(resolved))
                {
                    var dir = Path.GetDirectoryName(lnkPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        resolved = Path.GetFullPath(Path.Combine(dir, resolved));
                    }
                }

                return resolved;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // FinalReleaseComObject drops every reference to the COM object at once, and a
                // failure here is swallowed so it cannot replace the return value.
                if (coClassInstance != null && Marshal.IsComObject(coClassInstance))
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(coClassInstance);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
    }
}
