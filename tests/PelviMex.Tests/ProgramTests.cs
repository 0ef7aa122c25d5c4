/*
 * Each command-line job through Program.Main, as the README starts it: --scan-json and
 * --export-html scan what this machine holds (a Run value and an uninstall key in Mono's registry,
 * old files in the user's temp folder), and --elevated-exec runs a request written the way
 * ElevationService.RunElevatedOperation writes it. LocalApplicationData (the app data root, the
 * backup folder and UserTemp) is pointed at the test's own folder through XDG_DATA_HOME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PelviMex.Core.Engine;
using PelviMex.Core.Safety;
using PelviMex.Core.Scanners;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;
using Xunit;

namespace PelviMex.Tests
{
    /// <summary>
    /// Runs Program.Main in-process on the same registry and file system the scans read. Each test
    /// therefore seeds its own Run value, uninstall key or temp files, and Dispose removes them
    /// again.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelviMexTestApp";
        private const string RunValue = "PelviMexTestGhost";

        /// <summary>
        /// A GUID in "N" form keeps each test's folder unique. The share subfolder inside it
        /// becomes LocalApplicationData.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ProgramTests()
        {
            // Loads SafePathGuard's cached roots before the folders are redirected below.
            SafePathGuard.GetHardDeniedRoots();
            Directory.CreateDirectory(_dir);
            // This is set after the guard's roots are loaded, so UserTemp and the app data root
            // resolve inside _dir while the guard keeps the real roots.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            // OpenSubKey returns null when the Run key does not exist, hence the null check. The
            // false arguments make both removals no-ops for tests that never created the value or
            // key.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue(RunValue, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Directory.Delete(_dir, true);
        }

        private string UserTempFile(string name, bool old)
        {
            // UserTemp resolves to share/Temp under XDG_DATA_HOME, so this places files where the
            // UserTemp category looks.
            string path = Path.Combine(_dir, "share", "Temp", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each file is a fixed 100 bytes, so one old file gives UserTemp an estimate of
            // exactly 100 in the scan report.
            File.WriteAllBytes(path, new byte[100]);
            if (old) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
            return path;
        }

        private void SeedMachine()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue(RunValue, "\"" + Path.Combine(_dir, "gone", "ghost.exe") + "\" --tray");
            using (var app = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                app.SetValue("DisplayName", "PelviMex Test Suite App");
                // This is written as a DWord so it has the numeric type an uninstall entry's size
                // normally uses.
                app.SetValue("EstimatedSize", 204800, RegistryValueKind.DWord);
            }
            UserTempFile("old.tmp", true);
        }

        [Fact]
        public void ScanJson_WritesTheReportOfWhatTheMachineHolds()
        {
            SeedMachine();
            string output = Path.Combine(_dir, "report.json");

            Assert.Equal(0, Program.Main(new[] { "--scan-json", output }));

            var report = JsonHelper.ReadJsonFile<HealthReport>(output);
            var ghost = Assert.Single(report.StartupItems, s => s.Name == RunValue);
            Assert.True(ghost.IsOrphan);
            // The optimization item's Id is built from the startup item's Id, which ties the
            // orphan to the fix that would remove it.
            Assert.Contains(report.OptimizationItems, o => o.Id == "ORPHAN_" + ghost.Id);
            Assert.Contains(report.InstalledApps, a => a.DisplayName == "PelviMex Test Suite App");
            Assert.Equal(100, report.JunkCategories.Single(c => c.Id == "UserTemp").EstimatedBytes);
            Assert.Contains(report.Deductions, d => d.Category == "開機項目");
            // The seeded orphan and its deduction are enough to pull the score below 100.
            Assert.True(report.Score < 100);

            // With no output path the same call returns 2 instead of 0, so argument errors get
            // their own exit code.
            Assert.Equal(2, Program.Main(new[] { "--scan-json" }));
        }

        [Fact]
        public void ExportHtml_WritesTheReportOfTheSameScan()
        {
            SeedMachine();
            string output = Path.Combine(_dir, "report.html");

            Assert.Equal(0, Program.Main(new[] { "--export-html", output }));

            string html = File.ReadAllText(output);
            Assert.Contains("PelviMex Test Suite App", html);
            Assert.Contains(RunValue, html);
            // The data URI shows that the image is embedded as base64 inside the HTML and not
            // written as a separate file.
            Assert.Contains("data:image/png;base64,", html);
        }

        [Fact]
        public void OneClickPlan_OfAScanHoldsTheBloatRunValueAndUserTemp()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, "BingWallpaper.exe");
            UserTempFile("old.tmp", true);

            // The plan is built from a full in-process scan, so the Run value and the old temp
            // file must go through the scanners before the planner sees them.
            var plan = OneClickSafeFixPlanner.BuildPlan(new HealthScanCoordinator().RunFullScanSync(null));

            // The check requires the bloat rule and an action that names this exact value, so a
            // match on some other Run entry does not count.
            Assert.Contains(plan.UserOptimizations, o => o.RuleId == "RULE_STARTUP_BLOAT" && o.Actions.Any(a => a.ValueName == RunValue));
            Assert.Contains("UserTemp", plan.UserJunkCategoryIds);
        }

        [Fact]
        public void LogUnhandledException_AppendsTheEntryToTheErrorLog()
        {
            Program.LogUnhandledException("first", new InvalidOperationException("boom"));
            // The second call passes a null exception, which the log writes as the text checked
            // below.
            Program.LogUnhandledException("second", null);

            // Both entries being in the file shows the second call appends to the log and does not
            // overwrite it.
            string log = File.ReadAllText(Path.Combine(ElevationService.GetAppDataRoot(), "logs", "error.log"));
            Assert.Contains("[first] System.InvalidOperationException: boom", log);
            Assert.Contains("[second] (null exception)", log);
        }

        /// <summary>Writes the request into the ipc folder as RunElevatedOperation does, runs the
        /// worker through Main and reads its response.</summary>
        private ElevatedOperationResponse RunWorker(ElevatedOperationRequest request, out int exitCode)
        {
            // One id ties the request file and the response file together, so a reused ipc folder
            // cannot mix up responses.
            string id = Guid.NewGuid().ToString("N");
            string ipc = ElevationService.GetIpcDirectory();
            string requestPath = Path.Combine(ipc, "req_" + id + ".json");
            // The ?? operators keep any BackupDir or LicenseToken a test set. Otherwise the token
            // stays empty, which the paid-operation test relies on to trigger refusal.
            request.BackupDir = request.BackupDir ?? BackupRestoreService.GetDefaultBackupDir();
            request.LicenseToken = request.LicenseToken ?? string.Empty;
            request.ResponseFilePath = Path.Combine(ipc, "res_" + id + ".json");
            request.ProgressLogFilePath = string.Empty;
            // The request is written complete before Main starts, as the worker reads it from
            // disk.
            JsonHelper.WriteJsonFileAtomic(requestPath, request);

            exitCode = Program.Main(new[] { "--elevated-exec", requestPath });
            // The response is read from the path stored in the request, so Main must have written
            // it there before returning.
            return JsonHelper.ReadJsonFile<ElevatedOperationResponse>(request.ResponseFilePath);
        }

        [Fact]
        public void ElevatedExec_RunsTheFreeOperations()
        {
            // One old and one fresh file show the worker applies the same age rule as the
            // in-process clean.
            string old = UserTempFile("old.tmp", true);
            string fresh = UserTempFile("fresh.tmp", false);
            var clean = RunWorker(new ElevatedOperationRequest { OperationType = "CleanJunk", JunkCategoryIds = new List<string> { "UserTemp" } }, out int exitCode);
            Assert.Equal(0, exitCode);
            Assert.True(clean.Success, clean.Message);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));

            var chkdsk = RunWorker(new ElevatedOperationRequest { OperationType = "DeepRepair", DeepRepairAction = "ChkdskScan" }, out exitCode);
            Assert.Equal(0, exitCode);
            // The check is on ResultCategory, not Success, so the test only depends on the chkdsk
            // stub's outcome being classified as Clean.
            Assert.Equal("Clean", chkdsk.ResultCategory);

            // A snapshot of a Run value, saved as the fix executor saves it, then the value removed.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, "tray.exe");
            var backup = new BackupRestoreService();
            // The backup is captured while the value still holds "tray.exe". Capturing after the
            // delete would record nothing to restore.
            var record = backup.CaptureRegistryBackup(@"HKCU\" + RunKey, RunValue, "test");
            var snapshot = backup.CreateAndSaveSnapshot("test", new List<BackupActionRecord> { record });
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run.DeleteValue(RunValue);

            // Running the restore after the delete is what proves the snapshot put the value back.
            var restore = RunWorker(new ElevatedOperationRequest { OperationType = "RestoreSnapshot", SnapshotFilePath = snapshot.FilePath }, out exitCode);
            Assert.True(restore.Success, restore.Message);
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal("tray.exe", run.GetValue(RunValue));
        }

        [Theory]
        [InlineData("ApplyFixes", null)]
        [InlineData("DeepRepair", "SfcScan")]
        [InlineData("CreateSystemRestorePoint", null)]
        public void ElevatedExec_RefusesPaidOperationsWithoutLicence(string operation, string action)
        {
            var request = new ElevatedOperationRequest
            {
                OperationType = operation,
                DeepRepairAction = action,
                OptimizationItems = new List<OptimizationItem>()
            };

            var response = RunWorker(request, out int exitCode);

            // Exit code 1 separates this refusal from a success (0) and from bad arguments (2).
            Assert.Equal(1, exitCode);
            Assert.False(response.Success);
            Assert.Contains("專業版授權功能", response.Message);
        }
    }
}
