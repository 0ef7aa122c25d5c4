/*
 * P/Invoke wrappers for the Windows APIs that the scanners and cleaners use: memory and CPU
 * counters and uptime (kernel32), process handles and working-set trimming (kernel32, psapi),
 * service start configuration (advapi32), the recycle bin (shell32), the DNS cache (dnsapi),
 * final-path resolution, lock probing and verified deletion for junk cleaning, reparse tags and
 * the seek-penalty query (kernel32), and the Modern Standby flag (powrprof). Every public member
 * catches every exception, DllNotFoundException and EntryPointNotFoundException included, and
 * answers with its failure value (false, zero, an empty string, LockedOrInaccessible), because
 * several callers call them without a try.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using PelviMex.Core.Safety;

namespace PelviMex.Core.SystemUtil
{
    public static class NativeMethods
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const uint GENERIC_READ = 0x80000000;
        private const uint DELETE = 0x00010000;
        private const uint FILE_READ_ATTRIBUTES = 0x0080;
        private const uint FILE_SHARE_ALL = 0x1 | 0x2 | 0x4; // READ | WRITE | DELETE
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint VOLUME_NAME_DOS = 0x0;
        private const int FileDispositionInfo = 4;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;

        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

        private const uint SHERB_NOCONFIRMATION = 0x1;
        private const uint SHERB_NOPROGRESSUI = 0x2;
        private const uint SHERB_NOSOUND = 0x4;

        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const int StorageDeviceSeekPenaltyProperty = 7;
        private const int PropertyStandardQuery = 0;

        private const int SystemPowerCapabilities = 4;
        // SYSTEM_POWER_CAPABILITIES is 76 bytes; its AoAc BOOLEAN sits at byte 20.
        private const int SystemPowerCapabilitiesSize = 76;
        private const int AoAcOffset = 20;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool DeleteFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_DELAYED_AUTO_START_INFO
        {
            public bool fDelayedAutostart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            [MarshalAs(UnmanagedType.U1)]
            public bool IncursSeekPenalty;
        }

        // ── kernel32 ──────────────────────────────────────────────
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        // FILETIME values arrive as raw 100-ns counts.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out ulong lpIdleTime, out ulong lpKernelTime, out ulong lpUserTime);

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "OpenProcess")]
        private static extern IntPtr OpenProcessNative(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandleNative(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandleW")]
        private static extern uint GetFinalPathNameByHandleW(IntPtr hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(IntPtr hFile, int fileInformationClass, ref FILE_DISPOSITION_INFO lpFileInformation, uint dwBufferSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW")]
        private static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize,
            out DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer, int nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        // ── psapi / advapi32 / shell32 / dnsapi / powrprof ─────────
        [DllImport("psapi.dll", SetLastError = true, EntryPoint = "EmptyWorkingSet")]
        private static extern bool EmptyWorkingSetNative(IntPtr hProcess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
        private static extern IntPtr OpenSCManagerW(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
        private static extern IntPtr OpenServiceW(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW")]
        private static extern bool ChangeServiceConfigW(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
        private static extern bool ChangeServiceConfig2W(IntPtr hService, uint dwInfoLevel, ref SERVICE_DELAYED_AUTO_START_INFO lpInfo);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        // SHQUERYRBINFO is passed as raw memory: on 64-bit it is 24 bytes with the counts at 8 and
        // 16, on 32-bit it is packed to 20 bytes with the counts at 4 and 12.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
        private static extern int SHQueryRecycleBinW(string pszRootPath, IntPtr pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
        private static extern int SHEmptyRecycleBinW(IntPtr hwnd, string pszRootPath, uint dwFlags);

        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool DnsFlushResolverCacheNative();

        [DllImport("powrprof.dll")]
        private static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, uint inputBufferLength,
            [Out] byte[] outputBuffer, uint outputBufferLength);

        // ── 記憶體 / CPU / 開機時間 ───────────────────────────────
        public static bool TryGetMemoryStatus(out ulong totalPhys, out ulong availPhys, out uint memoryLoad)
        {
            ulong pageTotal, pageAvail;
            return TryGetMemoryStatusEx(out totalPhys, out availPhys, out pageTotal, out pageAvail, out memoryLoad);
        }

        /// <summary>The page-file pair is the commit limit and the commit still available under it.</summary>
        public static bool TryGetMemoryStatusEx(out ulong totalPhys, out ulong availPhys, out ulong totalPageFile, out ulong availPageFile, out uint load)
        {
            totalPhys = 0; availPhys = 0; totalPageFile = 0; availPageFile = 0; load = 0;
            try
            {
                var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                if (!GlobalMemoryStatusEx(ref status)) return false;
                totalPhys = status.ullTotalPhys;
                availPhys = status.ullAvailPhys;
                totalPageFile = status.ullTotalPageFile;
                availPageFile = status.ullAvailPageFile;
                load = status.dwMemoryLoad;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Raw 100-ns tick totals over all processors; kernel time includes idle time.</summary>
        public static bool TryGetSystemTimes(out ulong idle, out ulong kernel, out ulong user)
        {
            idle = 0; kernel = 0; user = 0;
            try
            {
                if (GetSystemTimes(out idle, out kernel, out user)) return true;
            }
            catch
            {
            }
            idle = 0; kernel = 0; user = 0;
            return false;
        }

        /// <summary>Time since boot; zero when it cannot be read.</summary>
        public static TimeSpan GetSystemUptime()
        {
            try
            {
                return TimeSpan.FromMilliseconds(GetTickCount64());
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        // ── 行程控制代碼與工作集 ─────────────────────────────────
        /// <summary>IntPtr.Zero when the process cannot be opened.</summary>
        public static IntPtr OpenProcess(uint access, bool inherit, int pid)
        {
            try
            {
                return OpenProcessNative(access, inherit, pid);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        public static bool EmptyWorkingSet(IntPtr process)
        {
            if (process == IntPtr.Zero) return false;
            try
            {
                return EmptyWorkingSetNative(process);
            }
            catch
            {
                return false;
            }
        }

        public static bool CloseHandle(IntPtr handle)
        {
            if (handle == IntPtr.Zero || handle == INVALID_HANDLE_VALUE) return false;
            try
            {
                return CloseHandleNative(handle);
            }
            catch
            {
                return false;
            }
        }

        // ── 服務啟動類型 ─────────────────────────────────────────
        /// <summary>
        /// Sets the start type (0-4) through the service control manager and, when given, the
        /// delayed-autostart flag (non-zero = on). False when either step fails; the caller then
        /// writes the service's registry values itself.
        /// </summary>
        public static bool TrySetServiceStartConfig(string serviceName, int startType, int? delayedAutostart)
        {
            if (string.IsNullOrWhiteSpace(serviceName) || startType < 0 || startType > 4) return false;
            IntPtr scm = IntPtr.Zero;
            IntPtr svc = IntPtr.Zero;
            try
            {
                scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero) return false;
                svc = OpenServiceW(scm, serviceName.Trim(), SERVICE_CHANGE_CONFIG);
                if (svc == IntPtr.Zero) return false;
                if (!ChangeServiceConfigW(svc, SERVICE_NO_CHANGE, (uint)startType, SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, null, null, null))
                {
                    return false;
                }
                if (delayedAutostart.HasValue)
                {
                    var info = new SERVICE_DELAYED_AUTO_START_INFO { fDelayedAutostart = delayedAutostart.Value != 0 };
                    return ChangeServiceConfig2W(svc, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref info);
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { if (svc != IntPtr.Zero) CloseServiceHandle(svc); } catch { }
                try { if (scm != IntPtr.Zero) CloseServiceHandle(scm); } catch { }
            }
        }

        // ── 資源回收筒 / DNS ────────────────────────────────────
        /// <summary>Size and item count of the recycle bins of all drives.</summary>
        public static bool TryQueryRecycleBin(out long bytes, out long items)
        {
            bytes = 0; items = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                bool is64 = IntPtr.Size == 8;
                int size = is64 ? 24 : 20;
                int countsOffset = is64 ? 8 : 4;
                buffer = Marshal.AllocHGlobal(24);
                for (int i = 0; i < 24; i++) Marshal.WriteByte(buffer, i, 0);
                Marshal.WriteInt32(buffer, 0, size);
                if (SHQueryRecycleBinW(null, buffer) != 0) return false;
                bytes = Marshal.ReadInt64(buffer, countsOffset);
                items = Marshal.ReadInt64(buffer, countsOffset + 8);
                return true;
            }
            catch
            {
                bytes = 0; items = 0;
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Empties every recycle bin without confirmation, progress window or sound. Windows
        /// reports a failure for a bin that is already empty, so a failed call still counts as
        /// success when the bin held nothing before and holds nothing now.
        /// </summary>
        public static bool TryEmptyRecycleBin(long itemsBefore)
        {
            try
            {
                if (SHEmptyRecycleBinW(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) >= 0) return true;
                long bytesNow, itemsNow;
                return itemsBefore <= 0 && TryQueryRecycleBin(out bytesNow, out itemsNow) && itemsNow == 0;
            }
            catch
            {
                return false;
            }
        }

        public static bool FlushDnsCache()
        {
            try
            {
                return DnsFlushResolverCacheNative();
            }
            catch
            {
                return false;
            }
        }

        // ── 最終路徑 / 鎖定探測 / 驗證刪除 ─────────────────────────
        /// <summary>
        /// The final path of a file or (isDirectory) directory with links resolved, without the
        /// \\?\ prefix. False, with an empty path, for a UNC result or any failure.
        /// </summary>
        public static bool TryGetFinalDosPath(string path, bool isDirectory, out string finalPath)
        {
            finalPath = string.Empty;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                IntPtr h = CreateFileW(path, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                    isDirectory ? FILE_FLAG_BACKUP_SEMANTICS : 0, IntPtr.Zero);
                if (h == INVALID_HANDLE_VALUE || h == IntPtr.Zero) return false;
                try
                {
                    string resolved = GetFinalPathOfHandle(h);
                    if (string.IsNullOrEmpty(resolved)) return false;
                    finalPath = resolved;
                    return true;
                }
                finally
                {
                    CloseHandleNative(h);
                }
            }
            catch
            {
                finalPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Whether a file can be opened with no sharing. Extended or UNC paths, a file outside
        /// verifiedRoot or in a hard-denied folder, a reparse point on the file or a parent, or a
        /// handle whose final path leaves the root give UnsafePath; a missing file gives NotFound;
        /// a sharing, lock or access error (or any other failure) gives LockedOrInaccessible.
        /// </summary>
        public static FileLockProbeResult ProbeFileUnlockedSafe(string file, string verifiedRoot)
        {
            try
            {
                string root;
                if (!IsCandidateInRoot(file, verifiedRoot, out root)) return FileLockProbeResult.UnsafePath;
                if (SafePathGuard.HasReparsePointInHierarchy(file)) return FileLockProbeResult.UnsafePath;

                IntPtr h = CreateFileW(file, GENERIC_READ, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                if (h == INVALID_HANDLE_VALUE || h == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    return err == ERROR_FILE_NOT_FOUND || err == ERROR_PATH_NOT_FOUND
                        ? FileLockProbeResult.NotFound
                        : FileLockProbeResult.LockedOrInaccessible;
                }
                try
                {
                    string resolved = GetFinalPathOfHandle(h);
                    if (string.IsNullOrEmpty(resolved)
                        || !SafePathGuard.IsSubPathOf(resolved, root)
                        || SafePathGuard.IsInHardDeniedPath(resolved))
                    {
                        return FileLockProbeResult.UnsafePath;
                    }
                    return FileLockProbeResult.Unlocked;
                }
                finally
                {
                    CloseHandleNative(h);
                }
            }
            catch
            {
                return FileLockProbeResult.LockedOrInaccessible;
            }
        }

        /// <summary>
        /// Deletes a file through a handle to the file itself (a link is not followed), and only
        /// when the handle's final path lies under verifiedRoot and outside the hard-denied
        /// folders. False on any refusal or failure.
        /// </summary>
        public static bool TryDeleteFileVerified(string file, string verifiedRoot)
        {
            try
            {
                string root;
                if (!IsCandidateInRoot(file, verifiedRoot, out root)) return false;

                IntPtr h = CreateFileW(file, DELETE | FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                    FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                if (h == INVALID_HANDLE_VALUE || h == IntPtr.Zero) return false;
                try
                {
                    string resolved = GetFinalPathOfHandle(h);
                    if (string.IsNullOrEmpty(resolved)
                        || !SafePathGuard.IsSubPathOf(resolved, root)
                        || SafePathGuard.IsInHardDeniedPath(resolved))
                    {
                        return false;
                    }
                    var info = new FILE_DISPOSITION_INFO { DeleteFile = true };
                    return SetFileInformationByHandle(h, FileDispositionInfo, ref info, (uint)Marshal.SizeOf(typeof(FILE_DISPOSITION_INFO)));
                }
                finally
                {
                    CloseHandleNative(h);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Text checks shared by the probe and the delete: no extended or UNC form on
        /// either side, the file under the normalized root and outside the hard-denied folders.</summary>
        private static bool IsCandidateInRoot(string file, string verifiedRoot, out string normalizedRoot)
        {
            normalizedRoot = string.Empty;
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(verifiedRoot)) return false;
            if (SafePathGuard.IsExtendedOrUncPath(file) || SafePathGuard.IsExtendedOrUncPath(verifiedRoot)) return false;
            normalizedRoot = SafePathGuard.NormalizeFullPath(verifiedRoot);
            if (string.IsNullOrEmpty(normalizedRoot)) return false;
            return SafePathGuard.IsSubPathOf(file, normalizedRoot) && !SafePathGuard.IsInHardDeniedPath(file);
        }

        /// <summary>GetFinalPathNameByHandleW in DOS form with \\?\ removed; null for a UNC
        /// result or a failure.</summary>
        private static string GetFinalPathOfHandle(IntPtr h)
        {
            var sb = new StringBuilder(512);
            uint len = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, VOLUME_NAME_DOS);
            if (len >= sb.Capacity)
            {
                // The first answer was the size needed, terminator included.
                sb = new StringBuilder((int)len + 1);
                len = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, VOLUME_NAME_DOS);
            }
            if (len == 0 || len >= sb.Capacity) return null;

            string p = sb.ToString(0, (int)len);
            if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return null;
            if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p.Substring(4);
            if (SafePathGuard.IsExtendedOrUncPath(p)) return null;
            return p;
        }

        // ── 重解析標籤 / 磁碟尋道 / Modern Standby ─────────────────
        /// <summary>
        /// The reparse tag of one entry, read from its directory record (FindFirstFileW), so a
        /// cloud placeholder is not recalled. Zero when the entry is not a reparse point.
        /// </summary>
        public static bool TryGetReparseTag(string path, out uint tag)
        {
            tag = 0;
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(new[] { '*', '?' }) >= 0) return false;
            try
            {
                WIN32_FIND_DATAW data;
                IntPtr h = FindFirstFileW(path, out data);
                if (h == INVALID_HANDLE_VALUE || h == IntPtr.Zero) return false;
                FindClose(h);
                tag = (data.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ? data.dwReserved0 : 0;
                return true;
            }
            catch
            {
                tag = 0;
                return false;
            }
        }

        /// <summary>
        /// Asks the volume of a drive key such as "C:" whether its disk has a seek penalty
        /// (IOCTL_STORAGE_QUERY_PROPERTY); noSeekPenalty true means solid-state behaviour.
        /// </summary>
        public static bool TryGetDriveHasNoSeekPenalty(string driveKey, out bool noSeekPenalty)
        {
            noSeekPenalty = false;
            if (string.IsNullOrWhiteSpace(driveKey)) return false;
            string key = driveKey.Trim().TrimEnd('\\');
            if (key.Length != 2 || key[1] != ':' || !char.IsLetter(key[0])) return false;
            try
            {
                IntPtr h = CreateFileW(@"\\.\" + key, 0, 0x1 | 0x2, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (h == INVALID_HANDLE_VALUE || h == IntPtr.Zero) return false;
                try
                {
                    var query = new STORAGE_PROPERTY_QUERY { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
                    DEVICE_SEEK_PENALTY_DESCRIPTOR desc;
                    uint returned;
                    int outSize = Marshal.SizeOf(typeof(DEVICE_SEEK_PENALTY_DESCRIPTOR));
                    if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY)),
                            out desc, outSize, out returned, IntPtr.Zero)
                        || returned < outSize)
                    {
                        return false;
                    }
                    noSeekPenalty = !desc.IncursSeekPenalty;
                    return true;
                }
                finally
                {
                    CloseHandleNative(h);
                }
            }
            catch
            {
                noSeekPenalty = false;
                return false;
            }
        }

        /// <summary>True when the power capabilities report always-on/always-connected (S0ix).</summary>
        public static bool IsModernStandbyS0ix()
        {
            try
            {
                byte[] caps = new byte[SystemPowerCapabilitiesSize];
                if (CallNtPowerInformation(SystemPowerCapabilities, IntPtr.Zero, 0, caps, (uint)caps.Length) != 0) return false;
                return caps[AoAcOffset] != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
