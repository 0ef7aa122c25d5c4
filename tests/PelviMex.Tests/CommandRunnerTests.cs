/*
 * Tests of CommandRunner and of the deep repair jobs: against the tool stand-ins of
 * stubs/windows/System32 and the Defender scanner that stubs/env.sh puts in place, or against a
 * temporary Windows folder whose System32 holds only the tool a test writes into it. The paid
 * repairs are called on the service directly, as the worker calls them once the licence passes.
 * SystemRoot and POWERCFG_STATE are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using PelviMex.Core.Engine;
using PelviMex.Core.SystemUtil;
using Xunit;

namespace PelviMex.Tests
{
    public class CommandRunnerTests : IDisposable
    {
        private readonly string _savedSystemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        private readonly string _savedPowercfgState = Environment.GetEnvironmentVariable("POWERCFG_STATE");
        private readonly string _tempWindows = Path.Combine(Path.GetTempPath(), "cmdrunner-" + Guid.NewGuid().ToString("N"));

        public CommandRunnerTests()
        {
            Directory.CreateDirectory(Path.Combine(_tempWindows, "System32"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SystemRoot", _savedSystemRoot);
            Environment.SetEnvironmentVariable("POWERCFG_STATE", _savedPowercfgState);
            Directory.Delete(_tempWindows, true);
        }

        // Points SystemRoot at the repository's stubs/windows, found above the test assembly.
        private static void UseStandIns()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "windows", "System32"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(dir, "stubs", "windows"));
        }

        // Points SystemRoot at the test's own Windows folder, with a System32 tool when a script is given.
        private string UseOwnWindows(string tool = null, string script = null, bool runBit = true)
        {
            Environment.SetEnvironmentVariable("SystemRoot", _tempWindows);
            if (tool == null) return null;
            string path = Path.Combine(_tempWindows, "System32", tool);
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            if (runBit) Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void SfcScan_RunsToItsVerdict_WithTheToolLinesStreamed()
        {
            UseStandIns();
            List<string> lines = new List<string>();
            DeepRepairResult res = DeepRepairService.ExecuteElevatedAction("SfcScan", lines.Add);

            Assert.Equal("Clean", res.Category);
            Assert.Contains(lines, l => l.Contains("Verification 100% complete."));
            Assert.Contains(lines, l => l.Contains("did not find any integrity violations"));
        }

        [Theory]
        [InlineData("DismRestoreHealth", "Repaired")]
        [InlineData("RepairNetwork", "Repaired")]
        public void OtherRepairs_RunToTheirVerdict(string action, string category)
        {
            UseStandIns();
            DeepRepairResult res = DeepRepairService.ExecuteElevatedAction(action, null);
            Assert.Equal(category, res.Category);
        }

        [Fact]
        public void ResetWindowsUpdate_CleansTheDownloadCacheAndKeepsTheFolder()
        {
            string download = Path.Combine(_tempWindows, "SoftwareDistribution", "Download");
            string file = Path.Combine(download, "a1b2c3", "update.cab");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new byte[2048]);

            // The cleaner that RunResetWindowsUpdate wires in; the service manager is not on this machine.
            DeepRepairResult res = DeepRepairService.ResetWindowsUpdateCore(download, null, null,
                dir => JunkCleanerService.CleanDirectorySafe(dir, false, false, DateTime.UtcNow), null);

            Assert.Equal("Repaired", res.Category);
            Assert.False(File.Exists(file));
            Assert.True(Directory.Exists(download));
        }

        [Fact]
        public void DefenderQuickScan_FindsTheScannerAndReportsClean()
        {
            DeepRepairResult res = DeepRepairService.RunDefenderQuickScan(null);
            Assert.Equal("Clean", res.Category);
            Assert.Contains(res.Logs, l => l.Contains("found no threats"));
        }

        [Fact]
        public void MemoryDiagnostic_Opens()
        {
            UseStandIns();
            Assert.Equal("Clean", DeepRepairService.LaunchWindowsMemoryDiagnostic(null).Category);
        }

        // A missing chkdsk.exe is caught by its locator; a missing sfc.exe reaches RunHidden with an
        // empty path, which must come back as a failed run rather than an exception.
        [Theory]
        [InlineData("ChkdskScan", "NotFound")]
        [InlineData("SfcScan", "Error")]
        public void MissingTool_GivesItsCategory(string action, string category)
        {
            UseOwnWindows();
            Assert.Equal(category, DeepRepairService.ExecuteElevatedAction(action, null).Category);
        }

        [Fact]
        public void RunHidden_ToolThatCannotStart_GivesExitCodeMinusOneAndTheReason()
        {
            string path = UseOwnWindows("sfc.exe", "exit 0", runBit: false);
            CommandResult r = CommandRunner.RunHidden(path, "/scannow", 5000, Encoding.Unicode, null);

            Assert.Equal(-1, r.ExitCode);
            Assert.False(r.TimedOut);
            Assert.Contains(path, r.StandardError);
        }

        [Fact]
        public void RunHidden_ToolThatOutlivesItsTimeout_IsKilledAndReportedTimedOut()
        {
            string path = UseOwnWindows("chkdsk.exe", "echo $$; echo started; echo oops >&2; exec sleep 30");
            List<string> chunks = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();
            CommandResult r = CommandRunner.RunHidden(path, "C:", 1000, Encoding.UTF8, chunks.Add);

            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
            Assert.True(r.TimedOut);
            Assert.Equal(-1, r.ExitCode);
            Assert.Contains("started", r.StandardOutput);
            Assert.Contains("oops", r.StandardError);
            Assert.Contains(chunks, c => c.Contains("started"));
            int pid = int.Parse(r.StandardOutput.Split('\n')[0]);
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        [Fact]
        public void SetPcieAspmAcValue_ThenQuery_GivesTheValueSet()
        {
            UseStandIns();
            Environment.SetEnvironmentVariable("POWERCFG_STATE", Path.Combine(_tempWindows, "aspm-ac"));

            Assert.True(CommandRunner.SetPcieAspmAcValue(1));
            Assert.Equal(1, CommandRunner.QueryPcieAspmAcValue());
        }

        // The query keys on the line holding "AC" and "0x", whatever the language, and trusts no
        // output from a failed run.
        [Theory]
        [InlineData("printf '    目前的 DC 電源設定索引: 0x00000001\\r\\n    目前的 AC 電源設定索引: 0x00000002\\r\\n'", 2)]
        [InlineData("printf 'Current AC Power Setting Index: 0x00000001\\r\\n'; exit 1", null)]
        public void QueryPcieAspmAcValue_ReadsTheAcLine(string script, int? expected)
        {
            UseOwnWindows("powercfg.exe", script);
            Assert.Equal(expected, CommandRunner.QueryPcieAspmAcValue());
        }
    }
}
