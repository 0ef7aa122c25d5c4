/*
 * NativeMethods through the jobs that rest on it, run under Mono with the kernel32, psapi and
 * shell32 stand-ins of stubs/kernel32 (tests/run.sh sets MONO_CONFIG): junk cleaning of UserTemp,
 * the Chrome cache and the recycle bin, memory boost, the storage scan, the live system sample,
 * the atomic JSON write, and the probe and delete rules of junk cleaning. Every file lives in a
 * folder of the test's own under the run's temp folder. LocalApplicationData (UserTemp, the app
 * caches) and the trash are pointed there through XDG_DATA_HOME, Videos through XDG_VIDEOS_DIR and
 * Downloads through its User Shell Folders value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PelviMex.Core.Engine;
using PelviMex.Core.Safety;
using PelviMex.Core.Scanners;
using PelviMex.Core.SystemUtil;
using Xunit;

namespace PelviMex.Tests
{
    /// <summary>
    /// Each test gets a fresh instance, as xUnit creates one per test, so each test has its own
    /// folder and saved variables. Changing an environment variable or the Downloads registry value
    /// in one test never leaks into the next, because Dispose puts all of them back.
    /// </summary>
    public class NativeAndJunkTests : IDisposable
    {
        /// <summary>
        /// Used only by MakeLink. It takes the target first and the new link path second, and it
        /// returns 0 on success.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        /// <summary>
        /// A GUID in "N" form makes the name unique, so parallel or repeated runs never share
        /// files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "native-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These three are read before any test changes them so Dispose can restore them. A null
        /// read restores the variable to unset.
        /// </summary>
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _oldVideos = Environment.GetEnvironmentVariable("XDG_VIDEOS_DIR");
        private const string ShellFoldersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        /// <summary>
        /// This is the value name under ShellFoldersKey into which StorageScan writes the Downloads
        /// path.
        /// </summary>
        private const string DownloadsValue = "{374DE290-123F-4565-9164-39C4925E467B}";
        /// <summary>
        /// Null means no test touched the registry value, so Dispose leaves it alone. DBNull.Value
        /// means the value was absent before the test and must be deleted. A string holds the
        /// earlier data to write back.
        /// </summary>
        private object _oldDownloads;

        public NativeAndJunkTests()
        {
            // Loads SafePathGuard's cached roots before the folders are redirected below.
            SafePathGuard.GetHardDeniedRoots();
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", _oldVideos);
            // Only StorageScan sets _oldDownloads. The other tests skip the registry entirely.
            if (_oldDownloads != null)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(ShellFoldersKey))
                {
                    // The DBNull marker falls to the else branch, which deletes the value. The
                    // false argument keeps the delete quiet if the value is already gone.
                    if (_oldDownloads is string old) key.SetValue(DownloadsValue, old);
                    else key.DeleteValue(DownloadsValue, false);
                }
            }
            // The recursive delete removes every folder a test created under _dir, including the
            // redirected share, Videos and Downloads trees.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The file is filled with size zero bytes, so byte counts in assertions equal the sizes
        /// passed in. Parent folders are created first, so a deep relative path works in one call.
        /// </summary>
        private string MakeFile(string relative, int size, bool old)
        {
            string path = Path.Combine(_dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            // Backdating by an hour puts the file past the cleaner's age cut-off; the UserTemp
            // test shows that, since one-hour-old files go and a just-written one stays.
            if (old) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
            return path;
        }

        private void MakeLink(string relative, string target)
        {
            // A nonzero return from symlink fails the test at once, so no rule test runs against a
            // path that is missing its link.
            Assert.Equal(0, symlink(target, Path.Combine(_dir, relative)));
        }

        /// <summary>UserTemp redirected to share/Temp of the test folder, holding two old files and
        /// a fresh one; fails rather than go on when the category would reach outside it.</summary>
        private string[] MakeUserTemp()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            // The sizes give the expected numbers in the clean test: 100 + 50 = 150 bytes across
            // the two old files, and fresh.tmp's 10 bytes are never counted.
            var files = new[]
            {
                MakeFile("share/Temp/a.tmp", 100, true),
                MakeFile("share/Temp/sub/b.log", 50, true),
                MakeFile("share/Temp/fresh.tmp", 10, false)
            };
            // This reads category metadata only, so the path check runs before anything could be
            // deleted.
            var userTemp = new JunkCleanerService().GetCategoryMetadataOnly().Single(c => c.Id == "UserTemp");
            Assert.All(userTemp.TargetPaths, p => Assert.StartsWith(_dir + "/", p));
            return files;
        }

        [Fact]
        public void JunkClean_UserTemp_DeletesOldFilesAndKeepsAFreshOne()
        {
            string[] files = MakeUserTemp();
            var result = new JunkCleanerService().CleanByCategoryIds(new[] { "UserTemp" }).Single();
            // The count of 2 includes sub/b.log, so the clean walks subfolders and does not stop
            // at the top level.
            Assert.Equal(2, result.FilesDeleted);
            Assert.Equal(150, result.BytesFreed);
            Assert.False(File.Exists(files[0]));
            Assert.False(File.Exists(files[1]));
            Assert.True(File.Exists(files[2]));
        }

        [Fact]
        public void JunkClean_ChromeCache_DeletesTheCacheFilesAndKeepsBookmarks()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
            // Mono keeps the backslashes of the program's "Google\Chrome\User Data" in one folder name.
            string profile = @"share/Google\Chrome\User Data/Default/";
            // The two files sit in two different cache folders, Cache and Code Cache/js, so both
            // must be covered by the category.
            string[] cache = { MakeFile(profile + "Cache/f_000001", 50 * 1024, true), MakeFile(profile + "Code Cache/js/a1", 10, true) };
            string bookmarks = MakeFile(profile + "Bookmarks", 10, true);

            var result = new JunkCleanerService().CleanByCategoryIds(new[] { "ChromeCache" }).Single();

            // Bookmarks lies in the same profile folder but outside the cache folders. It must
            // survive while both cache files go.
            Assert.Equal(2, result.FilesDeleted);
            Assert.All(cache, f => Assert.False(File.Exists(f)));
            Assert.True(File.Exists(bookmarks));
        }

        [Fact]
        public void RecycleBin_ScanSizesTheTrashAndCleanEmptiesIt()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
            // The trash files are written fresh, not backdated, so the bin's scan and clean do not
            // depend on age, unlike UserTemp.
            MakeFile("share/Trash/files/report.docx", 300, false);
            MakeFile("share/Trash/files/photos/a.jpg", 200, false);
            MakeFile("share/Trash/info/report.docx.trashinfo", 60, false);
            MakeFile("share/Trash/info/photos.trashinfo", 60, false);
            var cleaner = new JunkCleanerService();

            var bin = cleaner.ScanAllCategories().Single(c => c.Id == "RecycleBin");
            // The estimate is 300 + 200 = 500 bytes. The two 60-byte .trashinfo files add nothing,
            // so only files/ is sized.
            Assert.Equal(500, bin.EstimatedBytes);
            Assert.Equal(2, bin.FileCount);

            // The same service instance that scanned also cleans. The clean must report the same
            // 500 bytes and leave both files/ and info/ empty.
            var result = cleaner.CleanByCategoryIds(new[] { "RecycleBin" }).Single();
            Assert.True(result.Success, result.Message);
            Assert.Equal(500, result.BytesFreed);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_dir, "share/Trash/files")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_dir, "share/Trash/info")));
        }

        [Fact]
        public void MemoryBoost_TrimsRunningProcesses()
        {
            // The sleep child makes sure at least one other process is running to be trimmed.
            // UseShellExecute=false starts it directly, which is required to get a Process handle
            // back.
            using (Process child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    var result = MemoryBoostService.ExecuteSafeBoost();
                    Assert.True(result.Success, result.SummaryMessage);
                    Assert.True(result.TrimmedProcesses >= 1, result.SummaryMessage);
                }
                finally
                {
                    // Killing the child in finally stops it from lingering for its 30 seconds when
                    // an assertion fails.
                    child.Kill();
                }
            }
        }

        [Fact]
        public void StorageScan_FindsTheFilesSeededInVideosAndDownloads()
        {
            // 60 MiB is 62,914,560 bytes. That is above the 50 MiB (52,428,800-byte) threshold
            // passed to ScanLargeUserFiles below.
            const long size = 60L * 1024 * 1024;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(_dir, "Videos"));
            using (var key = Registry.CurrentUser.CreateSubKey(ShellFoldersKey))
            {
                // The earlier value is saved before it is overwritten, and DBNull.Value stands in
                // when there was none. Setting _oldDownloads here is what makes Dispose restore
                // the value.
                _oldDownloads = key.GetValue(DownloadsValue) ?? DBNull.Value;
                key.SetValue(DownloadsValue, Path.Combine(_dir, "Downloads"));
            }
            var seeded = new[] { MakeFile("Videos/trip.mp4", 0, true), MakeFile("Downloads/setup.iso", 0, true) };
            // SetLength gives each file its 60 MiB length without writing the bytes out one by
            // one.
            foreach (string f in seeded)
                using (var stream = File.OpenWrite(f)) stream.SetLength(size);

            var hotspots = StorageHotspotScanner.Scan();
            // Each hotspot's size equals exactly one seeded file, so Videos and Downloads must
            // hold nothing else. The fresh test folder guarantees that.
            Assert.Equal(size, hotspots.Single(h => h.Id == "UserVideos").SizeBytes);
            Assert.Equal(size, hotspots.Single(h => h.Id == "UserDownloads").SizeBytes);

            var large = StorageHotspotScanner.ScanLargeUserFiles(8, 50L * 1024 * 1024);
            // Both the path and the size must match, so a hit found under another path or with a
            // partial size does not pass.
            Assert.All(seeded, f => Assert.Contains(large, l => l.FullPath == f && l.SizeBytes == size));
        }

        [Fact]
        public void SystemMonitorSample_ReadsMemoryAndUptime()
        {
            var metrics = new SystemMonitorService().Sample();
            // Only signs are checked, because the values come from the stubbed native calls and
            // differ between machines.
            Assert.True(metrics.TotalMemoryGB > 0);
            Assert.True(metrics.AvailableMemoryGB > 0);
            Assert.True(metrics.Uptime > TimeSpan.Zero);
        }

        [Fact]
        public void WriteJsonFileAtomic_WritesTheFile()
        {
            // The state folder does not exist beforehand, so the write must create the parent
            // folder itself.
            string path = Path.Combine(_dir, "state", "settings.json");
            JsonHelper.WriteJsonFileAtomic(path, new Dictionary<string, object> { { "Answer", 42 } });
            // The exact text shows the output is compact JSON with no spaces or newlines.
            Assert.Equal("{\"Answer\":42}", File.ReadAllText(path));
        }

        [Fact]
        public void WriteJsonFileAtomic_RefusesAPathThroughASymbolicLink()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "real"));
            // link is a symbolic link to real, so link/settings.json would land inside real if the
            // check were not there.
            MakeLink("link", Path.Combine(_dir, "real"));
            Assert.Throws<UnauthorizedAccessException>(() =>
                JsonHelper.WriteJsonFileAtomic(Path.Combine(_dir, "link", "settings.json"), new Dictionary<string, object>()));
            // The empty folder shows that no file, not even a partial one, reached the link target
            // before the refusal.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_dir, "real")));
        }

        // root/ holds present.bin; outside/f.bin lies beside it, and root/link points to outside/.
        [Theory]
        [InlineData("root/present.bin", FileLockProbeResult.Unlocked)]
        [InlineData("root/absent.bin", FileLockProbeResult.NotFound)]
        [InlineData("outside/f.bin", FileLockProbeResult.UnsafePath)]
        [InlineData("root/link/f.bin", FileLockProbeResult.UnsafePath)]
        public void ProbeFileUnlockedSafe_Rules(string relative, FileLockProbeResult expected)
        {
            // Every case builds the same layout, so only the probed path differs between the
            // InlineData rows.
            MakeFile("root/present.bin", 1, true);
            MakeFile("outside/f.bin", 1, true);
            MakeLink("root/link", Path.Combine(_dir, "outside"));
            // The absent file under root gives NotFound, not UnsafePath, so the root check does
            // not need the file to exist. outside/f.bin exists yet is refused because it lies
            // beyond root. root/link/f.bin names a path under root but resolves outside it.
            Assert.Equal(expected, NativeMethods.ProbeFileUnlockedSafe(Path.Combine(_dir, relative), Path.Combine(_dir, "root")));
        }

        [Theory]
        [InlineData("outside/f.bin")]
        [InlineData("root/link/f.bin")]
        public void TryDeleteFileVerified_RefusesFilesThatResolveOutsideTheRoot(string relative)
        {
            // Both relative paths reach this one file, directly or through root/link, and it must
            // still exist after each refused delete.
            string target = MakeFile("outside/f.bin", 1, true);
            Directory.CreateDirectory(Path.Combine(_dir, "root"));
            MakeLink("root/link", Path.Combine(_dir, "outside"));
            Assert.False(NativeMethods.TryDeleteFileVerified(Path.Combine(_dir, relative), Path.Combine(_dir, "root")));
            Assert.True(File.Exists(target));
        }
    }
}
