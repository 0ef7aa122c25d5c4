/*
 * Derives a short device code that binds a licence to one computer. It reads the Windows
 * MachineGuid from the 64-bit registry view and the processor id and base board serial through
 * WMI, then cleans each value. It hashes them together with SHA-256 and formats the first eight
 * bytes as four dash-separated groups. The code is cached for the process only when both WMI reads
 * finished without an exception, so a failed read yields a one-off code and the next call queries
 * the hardware again. Placeholder or all-zero serials are treated as absent rather than as shared
 * hardware values.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;

namespace PelviMex.Core.Licensing
{
    /// <summary>
    /// 機台綁定核心：由 MachineGuid + CPU + 主機板序號以 SHA-256 雜湊產生本機穩定且脫敏的裝置碼。
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Guards the cache and serializes the hardware reads, so concurrent callers never run the
        /// WMI queries at the same time.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static string _cachedMachineCode;

        // WMI 讀取失敗時仍產生裝置碼，但不寫入快取，下次重新讀取
        public static string GetMachineCode()
        {
            lock (CacheLock)
            {
                if (!string.IsNullOrEmpty(_cachedMachineCode))
                    return _cachedMachineCode;

                string guid = ReadMachineGuid64();
                bool cpuFailed;
                // A query that succeeds but returns no usable value is not a failure, so its empty
                // component is still cached.
                string cpuId = ReadWmiSingleProperty("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", out cpuFailed);
                bool boardFailed;
                string boardSerial = ReadWmiSingleProperty("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", out boardFailed);
                string fp = ComputeCodeFromComponents(guid, cpuId, boardSerial);
                if (!cpuFailed && !boardFailed)
                    _cachedMachineCode = fp;
                return fp;
            }
        }

        /// <summary>將元件組合為 19 碼（含 3 個「-」）授權裝置碼。供單元測試直接驗算。</summary>
        public static string ComputeCodeFromComponents(string machineGuid, string cpuId, string boardSerial)
        {
            string guid = SanitizeComponent(machineGuid);
            string cpu = SanitizeComponent(cpuId);
            string board = SanitizeComponent(boardSerial);

            // When all three components are empty, the computer name stands in for the guid so
            // codes still differ between machines; renaming the computer then changes the code.
            if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(cpu) && string.IsNullOrEmpty(board))
            {
                guid = SanitizeComponent(Environment.MachineName);
            }

            // Because SanitizeComponent removes '|', the separators keep field boundaries
            // unambiguous: components "ab","c" and "a","bc" hash differently.
            string data = "PCDC-V1|" + guid + "|" + cpu + "|" + board;
            byte[] hash;
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data));
            }

            // Eight hash bytes become sixteen uppercase hex digits, with dashes before bytes 2, 4
            // and 6, giving a 19-character code such as "1A2B-3C4D-5E6F-7081".
            StringBuilder result = new StringBuilder(19);
            for (int i = 0; i < 8; i++)
            {
                if (i == 2 || i == 4 || i == 6) result.Append('-');
                result.Append(hash[i].ToString("X2"));
            }
            return result.ToString();
        }

        private static string ReadMachineGuid64()
        {
            try
            {
                // Opening the 64-bit view explicitly makes a 32-bit process read the same
                // MachineGuid as a 64-bit one instead of a redirected key; any error or missing
                // value gives an empty string.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    {
                        if (subKey != null)
                        {
                            object val = subKey.GetValue("MachineGuid");
                            if (val != null) return val.ToString();
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// 以 WQL 取得單一 WMI 屬性字串。失敗／逾時會以 timedOutOrFailed=true 傳回，
        /// 呼叫端將該次結果視為暫時性、不寫入快取，避免之後的授權驗證
        /// 一直以錯誤的裝置碼判定為「裝置碼不符」。
        /// </summary>
        private static string ReadWmiSingleProperty(string wql, string propName, out bool timedOutOrFailed)
        {
            timedOutOrFailed = false;
            try
            {
                // Both the enumeration and the connection get five-second limits. Any exception,
                // including a timeout while enumerating, sets the failed flag, and an empty result
                // set returns an empty string without setting it.
                EnumerationOptions opts = new EnumerationOptions();
                opts.Timeout = TimeSpan.FromSeconds(5);
                opts.ReturnImmediately = true;
                ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
                scope.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), opts))
                using (ManagementObjectCollection coll = searcher.Get())
                {
                    foreach (ManagementBaseObject item in coll)
                    {
                        // Each object is disposed, and the first one whose property sanitizes to a
                        // non-empty value wins, so with several processors the first usable id is
                        // used.
                        using (item)
                        {
                            object v = item[propName];
                            if (v == null) continue;
                            string sanitized = SanitizeComponent(v.ToString());
                            if (!string.IsNullOrEmpty(sanitized)) return sanitized;
                        }
                    }
                }
            }
            catch
            {
                timedOutOrFailed = true;
            }
            return string.Empty;
        }

        /// <summary>
        /// Compared ignoring case against the whole sanitized value, with trailing dots removed on
        /// both sides, so both spellings of the OEM fill-in text match.
        /// </summary>
        private static readonly string[] GenericPlaceholders = {
            "0", "00000000", "none", "n/a", "na", "default string",
            "to be filled by o.e.m.", "to be filled by o.e.m",
            "system serial number", "system product name",
            "chassis serial number", "base board serial number",
            "not specified", "not available", "unknown", "oem"
        };

        public static string SanitizeComponent(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            StringBuilder cleaned = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Control characters and the '|' field separator are removed before any other
                // check.
                if (char.IsControl(c) || c == '|') continue;
                cleaned.Append(c);
            }
            // Trailing dots are trimmed so that "Unknown." matches "unknown".
            string t = cleaned.ToString().Trim().TrimEnd('.');
            if (string.IsNullOrEmpty(t)) return string.Empty;

            for (int i = 0; i < GenericPlaceholders.Length; i++)
            {
                if (string.Equals(t, GenericPlaceholders[i].TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
            }

            // An optional 0x prefix is skipped, and dots, dashes, spaces, braces, colons and
            // underscores are ignored. Values like "0x0000", "{0000-0000}", "FF:FF:FF" or "---"
            // therefore count as empty.
            string core = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t.Substring(2) : t;
            if (string.IsNullOrEmpty(core)) return string.Empty;
            bool allZeros = true, allF = true;
            for (int i = 0; i < core.Length; i++)
            {
                char c = core[i];
                bool decoration = c == '.' || c == '-' || c == ' ' || c == '{' || c == '}' || c == ':' || c == '_';
                if (c != '0' && !decoration) allZeros = false;
                if (c != 'F' && c != 'f' && !decoration) allF = false;
                if (!allZeros && !allF) break;
            }
            if (allZeros || allF) return string.Empty;

            // Uppercasing keeps case differences in reported values from changing the hash.
            return t.ToUpperInvariant();
        }
    }
}
