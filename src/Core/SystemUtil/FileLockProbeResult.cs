/*
 * Outcome of NativeMethods.ProbeFileUnlockedSafe. Only LockedOrInaccessible and UnsafePath make a
 * cache directory count as locked; a sentinel file that is not there does not.
 */
namespace PelviMex.Core.SystemUtil
{
    public enum FileLockProbeResult
    {
        Unlocked,
        NotFound,
        LockedOrInaccessible,
        UnsafePath
    }
}
