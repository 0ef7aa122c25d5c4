/*
 * NativeMethods through the jobs that rest on it, run under Mono with the kernel32 stand-in of
 * stubs/kernel32 (tests/run.sh sets MONO_CONFIG): the UserTemp junk scan and clean, the live
 * system sample, the atomic JSON write, and the probe and delete rules of junk cleaning. Every
 * file lives in a folder of the test's own under the run's temp folder. The UserTemp category is
 * pointed there through XDG_DATA_HOME, which Mono reads for LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PelviMex.Core.Engine;
using PelviMex.Core.Safety;
using PelviMex.Core.SystemUtil;
using Xunit;

namespace PelviMex.Tests
{
    public class NativeAndJunkTests : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "native-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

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
            Directory.Delete(_dir, true);
        }

        private string MakeFile(string relative, int size, bool old)
        {
            string path = Path.Combine(_dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            if (old) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
            return path;
        }

        private void MakeLink(string relative, string target)
        {
            Assert.Equal(0, symlink(target, Path.Combine(_dir, relative)));
        }

        /// <summary>UserTemp redirected to share/Temp of the test folder, holding two old files and
        /// a fresh one; fails rather than go on when the category would reach outside it.</summary>
        private string[] MakeUserTemp()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            var files = new[]
            {
                MakeFile("share/Temp/a.tmp", 100, true),
                MakeFile("share/Temp/sub/b.log", 50, true),
                MakeFile("share/Temp/fresh.tmp", 10, false)
            };
            var userTemp = new JunkCleanerService().GetCategoryMetadataOnly().Single(c => c.Id == "UserTemp");
            Assert.All(userTemp.TargetPaths, p => Assert.StartsWith(_dir + "/", p));
            return files;
        }

        [Fact]
        public void JunkScan_SizesTheOldFilesOfUserTemp()
        {
            MakeUserTemp();
            var userTemp = new JunkCleanerService().ScanAllCategories().Single(c => c.Id == "UserTemp");
            Assert.Equal(150, userTemp.EstimatedBytes);
            Assert.Equal(2, userTemp.FileCount);
        }

        [Fact]
        public void JunkClean_UserTemp_DeletesOldFilesAndKeepsAFreshOne()
        {
            string[] files = MakeUserTemp();
            var result = new JunkCleanerService().CleanByCategoryIds(new[] { "UserTemp" }).Single();
            Assert.Equal(2, result.FilesDeleted);
            Assert.Equal(150, result.BytesFreed);
            Assert.False(File.Exists(files[0]));
            Assert.False(File.Exists(files[1]));
            Assert.True(File.Exists(files[2]));
        }

        [Fact]
        public void SystemMonitorSample_ReadsMemoryAndUptime()
        {
            var metrics = new SystemMonitorService().Sample();
            Assert.True(metrics.TotalMemoryGB > 0);
            Assert.True(metrics.AvailableMemoryGB > 0);
            Assert.True(metrics.Uptime > TimeSpan.Zero);
        }

        [Fact]
        public void WriteJsonFileAtomic_WritesTheFile()
        {
            string path = Path.Combine(_dir, "state", "settings.json");
            JsonHelper.WriteJsonFileAtomic(path, new Dictionary<string, object> { { "Answer", 42 } });
            Assert.Equal("{\"Answer\":42}", File.ReadAllText(path));
        }

        [Fact]
        public void WriteJsonFileAtomic_RefusesAPathThroughASymbolicLink()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "real"));
            MakeLink("link", Path.Combine(_dir, "real"));
            Assert.Throws<UnauthorizedAccessException>(() =>
                JsonHelper.WriteJsonFileAtomic(Path.Combine(_dir, "link", "settings.json"), new Dictionary<string, object>()));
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
            MakeFile("root/present.bin", 1, true);
            MakeFile("outside/f.bin", 1, true);
            MakeLink("root/link", Path.Combine(_dir, "outside"));
            Assert.Equal(expected, NativeMethods.ProbeFileUnlockedSafe(Path.Combine(_dir, relative), Path.Combine(_dir, "root")));
        }

        [Theory]
        [InlineData("outside/f.bin")]
        [InlineData("root/link/f.bin")]
        public void TryDeleteFileVerified_RefusesFilesThatResolveOutsideTheRoot(string relative)
        {
            string target = MakeFile("outside/f.bin", 1, true);
            Directory.CreateDirectory(Path.Combine(_dir, "root"));
            MakeLink("root/link", Path.Combine(_dir, "outside"));
            Assert.False(NativeMethods.TryDeleteFileVerified(Path.Combine(_dir, relative), Path.Combine(_dir, "root")));
            Assert.True(File.Exists(target));
        }
    }
}
