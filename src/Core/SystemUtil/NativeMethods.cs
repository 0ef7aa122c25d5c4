// SKELETON (issue 3): signatures only, replaced by the real P/Invoke wrappers.
using System;
namespace PelviMex.Core.SystemUtil
{
    public static class NativeMethods
    {
        public static bool TryGetMemoryStatus(out ulong totalPhys, out ulong availPhys, out uint memoryLoad) { throw new NotImplementedException(); }
        public static bool TryGetMemoryStatusEx(out ulong totalPhys, out ulong availPhys, out ulong totalPageFile, out ulong availPageFile, out uint load) { throw new NotImplementedException(); }
        public static bool TryGetSystemTimes(out ulong idle, out ulong kernel, out ulong user) { throw new NotImplementedException(); }
        public static TimeSpan GetSystemUptime() { throw new NotImplementedException(); }
        public static IntPtr OpenProcess(uint access, bool inherit, int pid) { throw new NotImplementedException(); }
        public static bool EmptyWorkingSet(IntPtr process) { throw new NotImplementedException(); }
        public static bool CloseHandle(IntPtr handle) { throw new NotImplementedException(); }
        public static bool TrySetServiceStartConfig(string serviceName, int startType, int? delayedAutostart) { throw new NotImplementedException(); }
        public static bool TryQueryRecycleBin(out long bytes, out long items) { throw new NotImplementedException(); }
        public static bool TryEmptyRecycleBin(long itemsBefore) { throw new NotImplementedException(); }
        public static bool FlushDnsCache() { throw new NotImplementedException(); }
        public static bool TryGetFinalDosPath(string path, bool isDirectory, out string finalPath) { throw new NotImplementedException(); }
        public static FileLockProbeResult ProbeFileUnlockedSafe(string file, string verifiedRoot) { throw new NotImplementedException(); }
        public static bool TryDeleteFileVerified(string file, string verifiedRoot) { throw new NotImplementedException(); }
        public static bool TryGetReparseTag(string path, out uint tag) { throw new NotImplementedException(); }
        public static bool TryGetDriveHasNoSeekPenalty(string driveKey, out bool noSeekPenalty) { throw new NotImplementedException(); }
        public static bool IsModernStandbyS0ix() { throw new NotImplementedException(); }
    }
}
