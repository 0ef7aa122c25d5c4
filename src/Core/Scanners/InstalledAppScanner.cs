/*
 * Reads Add/Remove Programs entries from four registry locations and returns the largest
 * user-visible applications. System components, child entries, nameless entries and KB update
 * entries are dropped. Each remaining entry is checked against TaiwanSafeWhitelist and merged by
 * name and version, so one product listed under several roots appears once. The merged list is
 * sorted by estimated size, largest first, and cut to the requested count. Read failures are
 * swallowed per entry and per root, so a broken key removes only that entry or root and produces
 * no warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelviMex.Core.Safety;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    /// <summary>
    /// Lists large 3rd-party apps from Add/Remove Programs (machine + user uninstall hives).
    /// Read-only: never deletes registry or install folders.
    /// </summary>
    public static class InstalledAppScanner
    {
        /// <summary>
        /// Matches "KB" plus 5 to 8 digits, ignoring case. The match must start the name or follow
        /// a word boundary or "(", and must end the name or precede a boundary or ")". "Security
        /// Update (KB5012345)" matches; "KB123" has too few digits and "ABCKB12345" has no boundary
        /// before K, so neither does.
        /// </summary>
        private static readonly Regex KbUpdateRegex = new Regex(
            @"(?:^|\b|\()KB\d{5,8}(?:\)|\b|$)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Machine-wide and per-user hives, each in the native and the WOW6432Node view; one
        /// program can appear in several of them, which the merge step in ScanTopApps absorbs.
        /// </summary>
        private static readonly UninstallRoot[] UninstallRoots = new[]
        {
            new UninstallRoot(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            new UninstallRoot(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            new UninstallRoot(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            new UninstallRoot(Registry.CurrentUser, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        /// <summary>
        /// Uses the same count of 20 that the other overload falls back to.
        /// </summary>
        public static List<InstalledAppItem> ScanTopApps()
        {
            return ScanTopApps(20);
        }

        public static List<InstalledAppItem> ScanTopApps(int maxCount)
        {
            // A zero or negative count means the default rather than an empty result.
            if (maxCount <= 0) maxCount = 20;
            // Keyed case-insensitively, so "App" and "APP" with the same version merge into one
            // item.
            var merged = new Dictionary<string, InstalledAppItem>(StringComparer.OrdinalIgnoreCase);

            for (int ri = 0; ri < UninstallRoots.Length; ri++)
            {
                var root = UninstallRoots[ri];
                try
                {
                    using (var uninstall = root.Hive.OpenSubKey(root.SubPath, false))
                    {
                        // A root that does not exist is skipped silently.
                        if (uninstall == null) continue;
                        string[] subNames = uninstall.GetSubKeyNames();
                        for (int i = 0; i < subNames.Length; i++)
                        {
                            try
                            {
                                using (var sub = uninstall.OpenSubKey(subNames[i], false))
                                {
                                    if (sub == null) continue;

                                    // Entries with SystemComponent equal to 1 are hidden; an
                                    // unreadable value counts as 0 and keeps the entry.
                                    int sysComp = ReadIntValue(sub, "SystemComponent", 0);
                                    if (sysComp == 1) continue;

                                    // Any ParentKeyName value, even an empty string, drops the
                                    // entry.
                                    object parentKey = sub.GetValue("ParentKeyName");
                                    if (parentKey != null) continue;

                                    string displayName = ReadStringValue(sub, "DisplayName");
                                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                                    if (IsWindowsKbUpdateEntry(displayName)) continue;

                                    string publisher = ReadStringValue(sub, "Publisher");
                                    string displayVersion = ReadStringValue(sub, "DisplayVersion");
                                    string installLocation = ReadStringValue(sub, "InstallLocation");
                                    long sizeKb = ReadSizeKbValue(sub, "EstimatedSize");
                                    string installDate = FormatInstallDate(ReadStringValue(sub, "InstallDate"));

                                    WhitelistMatchResult protection = TaiwanSafeWhitelist.Check(
                                        displayName, publisher, installLocation);

                                    // Name and version are joined by a NUL character, so name "A
                                    // B" with version "C" cannot collide with name "A" and version
                                    // "B C" as a space separator would. Different versions of one
                                    // product stay separate items.
                                    string dedupeKey = displayName + "\u0000" + displayVersion;
                                    InstalledAppItem existing;
                                    if (!merged.TryGetValue(dedupeKey, out existing))
                                    {
                                        merged[dedupeKey] = new InstalledAppItem
                                        {
                                            DisplayName = displayName,
                                            Publisher = publisher,
                                            DisplayVersion = displayVersion,
                                            EstimatedSizeKB = sizeKb,
                                            InstallDateFormatted = installDate,
                                            IsProtected = protection.IsProtected,
                                            ProtectReason = protection.IsProtected ? protection.Reason : string.Empty
                                        };
                                    }
                                    else
                                    {
                                        // Merging keeps the largest size seen and takes Publisher
                                        // and install date from the first entry that has them.
                                        // Protection can only be added, never removed. DisplayName
                                        // and DisplayVersion keep the first entry's casing.
                                        if (sizeKb > existing.EstimatedSizeKB)
                                            existing.EstimatedSizeKB = sizeKb;
                                        if (string.IsNullOrEmpty(existing.Publisher) && !string.IsNullOrEmpty(publisher))
                                            existing.Publisher = publisher;
                                        if (string.IsNullOrEmpty(existing.InstallDateFormatted) && !string.IsNullOrEmpty(installDate))
                                            existing.InstallDateFormatted = installDate;
                                        if (!existing.IsProtected && protection.IsProtected)
                                        {
                                            existing.IsProtected = true;
                                            existing.ProtectReason = protection.Reason;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Sorted by size descending, with ties broken by name ignoring case; sizes are never
            // negative, so entries with size 0 end up last in alphabetical order.
            var list = new List<InstalledAppItem>(merged.Values);
            list.Sort((a, b) =>
            {
                int c = b.EstimatedSizeKB.CompareTo(a.EstimatedSizeKB);
                if (c != 0) return c;
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
            // For example, 25 merged apps with maxCount 20 lose indices 20 to 24, the five
            // smallest.
            if (list.Count > maxCount)
                list.RemoveRange(maxCount, list.Count - maxCount);
            return list;
        }

        public static bool IsWindowsKbUpdateEntry(string displayName)
        {
            // Blank names return false before the regex runs.
            if (string.IsNullOrWhiteSpace(displayName)) return false;
            return KbUpdateRegex.IsMatch(displayName);
        }

        /// <summary>
        /// An eight-digit yyyyMMdd value is rewritten as yyyy-MM-dd with the invariant culture. A
        /// blank value gives an empty string. Any other value, including an impossible date such as
        /// month 13, is returned trimmed but otherwise unchanged.
        /// </summary>
        public static string FormatInstallDate(string rawInstallDate)
        {
            if (string.IsNullOrWhiteSpace(rawInstallDate)) return string.Empty;
            string raw = rawInstallDate.Trim();
            DateTime parsed;
            if (DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed))
            {
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return raw;
        }

        /// <summary>
        /// Any value kind is converted to text with the invariant culture and trimmed; a missing
        /// value or a read failure gives an empty string, never null.
        /// </summary>
        private static string ReadStringValue(RegistryKey key, string valueName)
        {
            try
            {
                object raw = key.GetValue(valueName);
                if (raw == null) return string.Empty;
                return Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Numeric or numeric-text values are converted to int; missing, non-numeric or
        /// out-of-range values return defaultValue.
        /// </summary>
        private static int ReadIntValue(RegistryKey key, string valueName, int defaultValue)
        {
            try
            {
                object raw = key.GetValue(valueName);
                if (raw == null) return defaultValue;
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// DWORD values arrive as int, and a negative int is reinterpreted as its unsigned value,
        /// so -2 becomes 4294967294 and 1024 stays 1024. Other kinds go through Convert.ToInt64,
        /// and anything not positive or not convertible gives 0.
        /// </summary>
        private static long ReadSizeKbValue(RegistryKey key, string valueName)
        {
            try
            {
                object raw = key.GetValue(valueName);
                if (raw == null) return 0L;
                if (raw is int) return (uint)(int)raw;
                if (raw is uint) return (uint)raw;
                long asLong = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                return asLong > 0L ? asLong : 0L;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Pairs a hive with the subkey path to open under it; the hives are the shared static
        /// Registry roots, so only the opened subkeys are disposed.
        /// </summary>
        private sealed class UninstallRoot
        {
            public readonly RegistryKey Hive;
            public readonly string SubPath;

            public UninstallRoot(RegistryKey hive, string subPath)
            {
                Hive = hive;
                SubPath = subPath;
            }
        }
    }
}
