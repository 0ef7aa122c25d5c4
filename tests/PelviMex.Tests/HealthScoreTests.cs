/*
 * Exercises HealthScoreCalculator.Calculate, which turns hardware, event, startup, junk and
 * optimization inputs into a score, a grade and a list of deductions. The Score helper fills every
 * input a test leaves out with an empty one, so each test varies only what it names. The tests
 * check how grades move as problems are added, that the score equals 100 minus the sum of the
 * deductions, which event severities deduct, that hardware readings that were never taken deduct
 * nothing, and that a startup entry and the optimization item made from it are counted once.
 */
using System.Collections.Generic;
using System.IO;
using PelviMex.Core.Engine;
using PelviMex.Core.Scanners;
using PelviMex.Models;
using Xunit;

namespace PelviMex.Tests
{
    public class HealthScoreTests
    {
        /// <summary>
        /// Inputs are never passed as null: a default HardwareInfo or an empty list stands in for
        /// each input left out.
        /// </summary>
        private static HealthScoreResult Score(HardwareInfo hw = null, List<EventFinding> ev = null, List<StartupItem> st = null,
            List<JunkCategory> junk = null, List<OptimizationItem> opt = null)
        {
            return HealthScoreCalculator.Calculate(hw ?? new HardwareInfo(), ev ?? new List<EventFinding>(),
                st ?? new List<StartupItem>(), junk ?? new List<JunkCategory>(), opt ?? new List<OptimizationItem>());
        }

        [Fact]
        public void ScoreFallsThroughTheBandsOneDeductionPerProblem()
        {
            // The same three lists are changed between calls, so each new score adds one kind of
            // problem on top of the previous ones.
            var ev = new List<EventFinding>();
            var opt = new List<OptimizationItem>();
            var junk = new List<JunkCategory>();

            var clean = Score(ev: ev, opt: opt, junk: junk);
            Assert.Equal(100, clean.Score);
            Assert.Equal("Green", clean.Grade);
            Assert.Equal("狀況良好", clean.GradeLabel);
            Assert.Empty(clean.Deductions);

            // A single critical finding with Count 2 gives one deduction, not two, and is enough
            // to drop the grade from Green to Yellow.
            ev.Add(new EventFinding { Code = "KP41", Severity = "Critical", Count = 2 });
            var withCrash = Score(ev: ev, opt: opt, junk: junk);
            Assert.Equal("Yellow", withCrash.Grade);
            Assert.Single(withCrash.Deductions);

            // Three default-selected optimization items together add only one more deduction, yet
            // the score falls further.
            for (int i = 0; i < 3; i++) opt.Add(new OptimizationItem { Id = "RULE_" + i, DefaultSelected = true });
            var withFixes = Score(ev: ev, opt: opt, junk: junk);
            Assert.Equal("Yellow", withFixes.Grade);
            Assert.True(withFixes.Score < withCrash.Score);
            Assert.Equal(2, withFixes.Deductions.Count);

            // The L suffix keeps 2 × 1024³ = 2,147,483,648 bytes from overflowing int. Only this
            // ticked category is expected to count; the unticked 50 GiB one adds no deduction of
            // its own.
            junk.Add(new JunkCategory { Id = "UserTemp", DefaultSelected = true, EstimatedBytes = 2L * 1024 * 1024 * 1024 });
            junk.Add(new JunkCategory { Id = "Other", DefaultSelected = false, EstimatedBytes = 50L * 1024 * 1024 * 1024 });
            var withJunk = Score(ev: ev, opt: opt, junk: junk);
            Assert.Equal("Red", withJunk.Grade);
            Assert.Equal(3, withJunk.Deductions.Count);
            Assert.All(withJunk.Deductions, d => Assert.True(d.Points > 0));
            int total = 0;
            foreach (var d in withJunk.Deductions) total += d.Points;
            // With three deductions there is no floor or rounding in play: the score is exactly
            // 100 minus their total.
            Assert.Equal(100 - total, withJunk.Score);
        }

        [Theory]
        [InlineData("Critical", true, 0)]
        [InlineData("Warning", false, 5)]
        [InlineData("Info", false, 0)]
        public void OnlyUnmitigatedCriticalOrWarningFindingsDeduct(string severity, bool mitigated, int points)
        {
            // A mitigated critical finding and an Info finding cost nothing; an unmitigated
            // warning costs 5 points.
            var r = Score(ev: new List<EventFinding> { new EventFinding { Code = "X", Severity = severity, IsMitigated = mitigated } });
            Assert.Equal(100 - points, r.Score);
            Assert.Equal(points == 0 ? 0 : 1, r.Deductions.Count);
        }

        [Theory]
        [InlineData("blank", 0)]
        [InlineData("unhealthyDrive", 1)]
        [InlineData("unknownDrive", 0)]
        [InlineData("hotDrive", 1)]
        [InlineData("fullSystemDrive", 1)]
        [InlineData("systemDriveNoSize", 0)]
        [InlineData("memoryHigh", 1)]
        [InlineData("memoryNoTotal", 0)]
        [InlineData("batteryAged", 1)]
        [InlineData("batteryUnmeasured", 0)]
        public void HardwareDeductsOnlyForReadingsThatWereTaken(string kind, int count)
        {
            // Each case sets one reading. Unknown health, a system drive with no size, memory use
            // without a total, and zero capacities on the battery must all give no deduction.
            var hw = new HardwareInfo();
            var drive = new DriveHealthInfo { Name = @"C:\", IsSystemDrive = true };
            switch (kind)
            {
                case "unhealthyDrive": drive.HealthStatus = "Unhealthy"; hw.Drives.Add(drive); break;
                case "unknownDrive": drive.HealthStatus = "Unknown"; hw.Drives.Add(drive); break;
                case "hotDrive": drive.TemperatureC = 65; hw.Drives.Add(drive); break;
                // TotalBytes is non-zero so that the 4% free figure counts; the
                // "systemDriveNoSize" case leaves it at 0 and gets no deduction.
                case "fullSystemDrive": drive.TotalBytes = 100; drive.FreePercent = 4; hw.Drives.Add(drive); break;
                case "systemDriveNoSize": hw.Drives.Add(drive); break;
                case "memoryHigh": hw.TotalMemoryMB = 8192; hw.MemoryUsagePercent = 91; break;
                case "memoryNoTotal": hw.MemoryUsagePercent = 91; break;
                case "batteryAged": hw.Battery = HardwareScanner.BuildBatteryHealthInfo(true, 50000, 25000, 80); break;
                case "batteryUnmeasured": hw.Battery = HardwareScanner.BuildBatteryHealthInfo(true, 0, 0, 80); break;
            }
            var r = Score(hw: hw);
            Assert.Equal(count, r.Deductions.Count);
            if (count == 0) Assert.Equal(100, r.Score);
        }

        [Fact]
        public void StartupEntryAndItsOptimizationItemCountOnceAndUntickedOrProtectedCountNothing()
        {
            var startups = new List<StartupItem>
            {
                new StartupItem { Id = "HKCU_Run_Gone", Name = "GoneUpdater", Command = @"C:\Gone\upd.exe", ExecutablePath = @"C:\Gone\upd.exe", IsOrphan = true },
                new StartupItem { Id = "HKCU_Run_Spotify", Name = "Spotify", Command = @"C:\Apps\Spotify.exe", ExecutablePath = @"C:\Apps\Spotify.exe", TargetExists = true, IsKnownBloat = true },
                new StartupItem { Id = "HKCU_Run_Bank", Name = "BankSigner", Command = @"C:\Bank\sign.exe", ExecutablePath = @"C:\Bank\sign.exe", IsOrphan = true, IsProtected = true }
            };
            // The engine turns the orphan entry into a default-selected ORPHAN_ item; the
            // protected orphan must not add anything that deducts.
            var opt = OptimizationRuleEngine.Evaluate(new HardwareInfo(), new List<EventFinding>(), startups, new List<ServiceStatusItem>());
            Assert.Contains(opt, o => o.Id == "ORPHAN_HKCU_Run_Gone" && o.DefaultSelected);
            opt.Add(new OptimizationItem { Id = "RULE_LOCKED", DefaultSelected = true, IsProtected = true });
            opt.Add(new OptimizationItem { Id = "RULE_OPTIN", DefaultSelected = false });

            // The orphan and bloat entries, the ORPHAN_ item and the added items together give a
            // single 3-point startup deduction. The protected item and the opt-in item, which is
            // not selected by default, add nothing.
            var r = Score(st: startups, opt: opt);
            var d = Assert.Single(r.Deductions);
            Assert.Equal("開機項目", d.Category);
            Assert.Equal(3, d.Points);

            // Without the startup list the same ORPHAN_ item still counts once, as an optimization.
            var alone = Score(opt: opt);
            Assert.Equal("穩定與開機修復", Assert.Single(alone.Deductions).Category);
        }
    }
}
