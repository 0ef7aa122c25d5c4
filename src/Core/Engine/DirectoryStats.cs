/*
 * Counters returned by JunkCleanerService's safe directory walks: what a scan found and what a
 * clean removed or passed over.
 */
namespace PelviMex.Core.Engine
{
    public class DirectoryScanStats
    {
        public long TotalBytes { get; set; }
        public int FileCount { get; set; }
        public int SkippedCount { get; set; }
        public bool IsTruncated { get; set; }
    }

    public class DirectoryCleanStats
    {
        public long BytesFreed { get; set; }
        public int FilesDeleted { get; set; }
        public int FilesSkipped { get; set; }
        public int LockedCacheDirsSkipped { get; set; }
    }
}
