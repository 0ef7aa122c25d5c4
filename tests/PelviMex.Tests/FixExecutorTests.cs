/*
 * Tests of FixExecutorService: rule-engine items are applied after a snapshot is saved and that
 * snapshot puts them back; a target outside the allow-list and a protected item are refused
 * untouched; a failed backup changes nothing; and rule tables for the statics the restore path
 * shares. Every registry value a test touches is put back by RegistryGuard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PelviMex.Core.Engine;
using PelviMex.Core.Scanners;
using PelviMex.Models;
using Xunit;

namespace PelviMex.Tests
{
    /// <summary>
    /// Each test gets a fresh instance, so _dir and _tag are new every time, and Dispose puts the
    /// registry back and removes whatever was left at _dir.
    /// </summary>
    public class FixExecutorTests : IDisposable
    {
        /// <summary>
        /// A path relative to a hive: the tests open it under Registry.CurrentUser and put "HKCU\"
        /// in front of it when building FixAction targets.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The "Enabled" value here is set to 1 before each fix, is expected to read 0 after it and
        /// 1 again after the restore.
        /// </summary>
        private const string AdKey = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        /// <summary>
        /// This folder is never created up front. The failed-backup test writes a plain file at
        /// this path instead, and the refusal tests assert that no folder ever appears here.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fixexec_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Six hex characters of a fresh GUID, for example "PelviMexTest_3fa2c1", keep every Run
        /// value and service key a test makes distinct from real ones and from other runs.
        /// </summary>
        private readonly string _tag = "PelviMexTest_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly RegistryGuard _reg = new RegistryGuard();

        public void Dispose()
        {
            // The registry is undone first; then both checks are needed because _dir may be a file
            // (failed-backup test), a folder (a snapshot was written) or absent.
            _reg.Dispose();
            if (File.Exists(_dir)) File.Delete(_dir);
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>Writes a bloat Run value, scans it and returns the privacy and startup items the engine makes.</summary>
        private List<OptimizationItem> PrepareEngineItems(string runName)
        {
            // Tracking before writing lets the guard record that the value did not exist, so
            // Dispose deletes it rather than leaving test data in the Run key.
            _reg.Track(Registry.CurrentUser, RunKey, runName);
            // The command text is what the test relies on to get a RULE_STARTUP_BLOAT item out of
            // the engine below.
            SetValue(RunKey, runName, "BingWallpaper.exe");
            // Single fails the test if the scanner reports the name zero times or more than once;
            // the tag makes a second match unlikely.
            StartupItem startup = new StartupScanner().Scan(null).Single(s => s.Name == runName);
            // Only the privacy flag is raised, and events and services are null, so the items
            // expected from this call are the privacy rule and the startup-bloat rule.
            List<OptimizationItem> items = OptimizationRuleEngine.Evaluate(
                new HardwareInfo { PrivacyAdsOptimizationNeeded = true }, null, new List<StartupItem> { startup }, null);
            OptimizationItem privacy = items.Single(i => i.RuleId == "RULE_WINDOWS_PRIVACY_ADS");
            // Substring(5) drops a five-character hive prefix such as "HKCU\", so the rest opens
            // under Registry.CurrentUser. Every value the privacy rule will write is tracked
            // before anything changes it.
            foreach (FixAction a in privacy.Actions) _reg.Track(Registry.CurrentUser, a.TargetKey.Substring(5), a.ValueName);
            // Runs after tracking so the guard has already saved the real value, and gives the fix
            // a non-zero value to change.
            SetValue(AdKey, "Enabled", 1);
            // Privacy comes first and startup second; the tests index selected[0] for the privacy
            // actions.
            return new List<OptimizationItem> { privacy, items.Single(i => i.RuleId == "RULE_STARTUP_BLOAT") };
        }

        [Fact]
        public void AppliesPrivacyAndRunRemovalThenSnapshotRestoresBoth()
        {
            string runName = _tag + " BingWallpaper";
            List<OptimizationItem> selected = PrepareEngineItems(runName);
            List<FixAction> privacyActions = selected[0].Actions;
            // Captured before the fix; entries are null where a value did not exist, so the later
            // element-wise comparison also proves that the restore removes values it had no record
            // of.
            object[] before = privacyActions.Select(a => GetValue(a.TargetKey.Substring(5), a.ValueName)).ToArray();
            var backup = new BackupRestoreService(_dir);

            FixExecutionResult result = new FixExecutorService(backup).ExecuteSelectedItems(selected);

            // Message and logs are passed as the failure text so a failing run shows why the
            // executor refused.
            Assert.True(result.Success, result.Message + string.Join("\n", result.Logs));
            Assert.Equal(2, result.AppliedItemCount);
            // The snapshot id is "snap_", eight digits, six digits and six lowercase hex digits,
            // joined by underscores; the restore below opens the file of that name plus ".json" in
            // _dir.
            Assert.Matches("^snap_[0-9]{8}_[0-9]{6}_[0-9a-f]{6}$", result.SnapshotId);
            Assert.Contains(result.Logs, l => l.StartsWith("[成功]"));
            // Each privacy DWORD now reads 0, and the Run value is gone, since GetValue returns
            // null for a missing value.
            Assert.All(privacyActions, a => Assert.Equal(0, GetValue(a.TargetKey.Substring(5), a.ValueName)));
            Assert.Null(GetValue(RunKey, runName));

            RestoreExecutionResult restore = backup.RestoreFromSnapshotFile(Path.Combine(_dir, result.SnapshotId + ".json"));

            Assert.True(restore.Success, restore.Message + string.Join("\n", restore.Logs));
            // Assert.Equal on two object arrays compares element by element, so nulls must match
            // as well as the boxed integers.
            Assert.Equal(before, privacyActions.Select(a => GetValue(a.TargetKey.Substring(5), a.ValueName)).ToArray());
            Assert.Equal(1, GetValue(AdKey, "Enabled"));
            Assert.Equal("BingWallpaper.exe", GetValue(RunKey, runName));
        }

        [Fact]
        public void FailedBackupChangesNothing()
        {
            string runName = _tag + " BingWallpaper";
            List<OptimizationItem> selected = PrepareEngineItems(runName);
            // With a file sitting where the backup folder should go, the snapshot cannot be
            // written, and the executor must stop before applying any item.
            File.WriteAllText(_dir, "a file where the backup folder should go");

            FixExecutionResult result = new FixExecutorService(new BackupRestoreService(_dir)).ExecuteSelectedItems(selected);

            Assert.False(result.Success);
            // A failed run gives an empty SnapshotId, not null.
            Assert.Equal(string.Empty, result.SnapshotId);
            Assert.Equal(0, result.AppliedItemCount);
            // Both values keep their starting state, which shows that no action runs before the
            // snapshot is saved.
            Assert.Equal(1, GetValue(AdKey, "Enabled"));
            Assert.Equal("BingWallpaper.exe", GetValue(RunKey, runName));
        }

        [Fact]
        public void RegistryTargetOutsideAllowListIsRefusedUntouched()
        {
            // A key under Software named only by the tag, which is not a target of any rule, so
            // the write allow-list must reject it.
            string key = @"Software\" + _tag;
            _reg.Track(Registry.CurrentUser, key, "Enabled");
            SetValue(key, "Enabled", 1);
            // Actions = { ... } without new is a collection initializer: it calls Add on the list
            // the OptimizationItem already holds.
            var item = new OptimizationItem { Id = "X", Actions = { new FixAction { ActionType = "SetRegistryDword", TargetKey = @"HKCU\" + key, ValueName = "Enabled", DesiredValue = "0" } } };

            FixExecutionResult result = new FixExecutorService(new BackupRestoreService(_dir)).ExecuteSelectedItems(new List<OptimizationItem> { item });

            Assert.False(result.Success);
            Assert.Equal(0, result.AppliedItemCount);
            Assert.Equal(1, GetValue(key, "Enabled"));
            // The backup folder was never made, so the refusal comes before the snapshot step.
            Assert.False(Directory.Exists(_dir));
        }

        [Theory]
        [InlineData(true, " BingWallpaper")] // the item itself is marked protected
        [InlineData(false, "_LINE")]         // the Run value is on the Taiwan safe whitelist
        public void ProtectedItemIsRefusedUntouched(bool markedProtected, string nameSuffix)
        {
            // The suffix alone decides which case is tested: a plain bloat-looking name with the
            // protected flag, or a name the whitelist matches with no flag.
            string runName = _tag + nameSuffix;
            _reg.Track(Registry.CurrentUser, RunKey, runName);
            SetValue(RunKey, runName, "BingWallpaper.exe");
            var item = new OptimizationItem
            {
                Id = "BLOAT_" + runName,
                IsProtected = markedProtected,
                Actions = { new FixAction { ActionType = "DeleteRegistryValue", TargetKey = @"HKCU\" + RunKey, ValueName = runName } }
            };

            FixExecutionResult result = new FixExecutorService(new BackupRestoreService(_dir)).ExecuteSelectedItems(new List<OptimizationItem> { item });

            Assert.False(result.Success);
            Assert.Equal(0, result.AppliedItemCount);
            Assert.Equal("BingWallpaper.exe", GetValue(RunKey, runName));
            // As with the allow-list test, no snapshot folder exists, so protection is checked
            // before any backup is taken.
            Assert.False(Directory.Exists(_dir));
        }

        /// <summary>
        /// The cases show the rules: null gives an empty string; long hive names become their short
        /// form; the hive is upper-cased; surrounding spaces, a trailing backslash, forward slashes
        /// and doubled backslashes are cleaned up. For example, " hkcu\Software\X\ " becomes
        /// "HKCU\Software\X".
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData(@"HKEY_LOCAL_MACHINE\SYSTEM\X", @"HKLM\SYSTEM\X")]
        [InlineData(@" hkcu\Software\X\ ", @"HKCU\Software\X")]
        [InlineData(@"HKEY_CURRENT_USER/Software\\X", @"HKCU\Software\X")]
        [InlineData(@"HKCR\X", @"HKCR\X")]
        public void NormalizeRegistryKeyPathGivesOneForm(string key, string expected)
        {
            Assert.Equal(expected, FixExecutorService.NormalizeRegistryKeyPath(key));
        }

        /// <summary>
        /// Write targets match without regard to case in key or value name ("MICROSOFT",
        /// "enabled"), but the hive, the subkey and the value name all count: the HKLM copy of the
        /// AdvertisingInfo key, the Properties subkey and the bare EnableUlps name are refused. Run
        /// keys are accepted under HKCU and under HKLM WOW6432Node, but not one level deeper.
        /// </summary>
        [Theory]
        [InlineData(@"HKEY_CURRENT_USER\SOFTWARE\MICROSOFT\Windows\CurrentVersion\AdvertisingInfo", "enabled", true, false)]
        [InlineData(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Other", false, false)]
        [InlineData(@"HKLM\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", false, false)]
        [InlineData(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0002", "EnableUlps_NA", true, false)]
        [InlineData(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\Properties", "EnableUlps", false, false)]
        [InlineData(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "App", false, true)]
        [InlineData(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "App", false, true)]
        [InlineData(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\Sub", "App", false, false)]
        public void RegistryAllowListsAdmitOnlyRuleTargetsAndRunKeys(string key, string valueName, bool write, bool run)
        {
            Assert.Equal(write, FixExecutorService.IsAllowedRegistryWriteTarget(key, valueName));
            Assert.Equal(run, FixExecutorService.IsAllowedStartupRunKey(key));
        }

        [Theory]
        [InlineData("App.lnk", true)]
        [InlineData("sub/App.lnk", false)]
        [InlineData("", false)]
        public void StartupFilesMustLieDirectlyInAStartupFolder(string relative, bool expected)
        {
            // The root is never created, so the check works on paths alone: only a file directly
            // inside a root passes, while a nested file or the root itself is refused.
            string root = Path.Combine(Path.GetTempPath(), "startup_root");
            Assert.Equal(expected, FixExecutorService.IsAllowedStartupFilePath(Path.Combine(root, relative), new[] { root }));
        }

        /// <summary>
        /// A name is taken only from the segment right after HKLM ...\Services; deeper subkeys such
        /// as Parameters are ignored, names with spaces and parentheses stay whole, and the same
        /// path under HKCU or any non-service key gives an empty string.
        /// </summary>
        [Theory]
        [InlineData(@"HKLM\SYSTEM\CurrentControlSet\Services\WSearch\Parameters", "WSearch")]
        [InlineData(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Intel(R) SUR QC SAM", "Intel(R) SUR QC SAM")]
        [InlineData(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power", "")]
        [InlineData(@"HKCU\SYSTEM\CurrentControlSet\Services\WSearch", "")]
        public void ServiceNameIsTakenOnlyFromServiceKeys(string key, string expected)
        {
            Assert.Equal(expected, FixExecutorService.TryExtractServiceNameFromRegistryPath(key));
        }

        /// <summary>
        /// Spaces and parentheses inside a name are allowed; a backslash, a forward slash, a tab,
        /// or a name of nothing but whitespace is refused.
        /// </summary>
        [Theory]
        [InlineData("Intel(R) SUR QC SAM", true)]
        [InlineData(@"a\b", false)]
        [InlineData("a/b", false)]
        [InlineData("a\tb", false)]
        [InlineData(" ", false)]
        public void ServiceNameRules(string name, bool expected)
        {
            Assert.Equal(expected, FixExecutorService.IsValidServiceName(name));
        }

        /// <summary>
        /// Start values 2 and " 4 " pass, so the input is trimmed, while 0, 5 and null fail. For
        /// ASPM, 0 and 2 pass and 4 and 5 fail. The same out variable is reused and its value is
        /// never checked.
        /// </summary>
        [Theory]
        [InlineData("2", true, true)]
        [InlineData(" 4 ", true, false)]
        [InlineData("0", false, true)]
        [InlineData("5", false, false)]
        [InlineData(null, false, false)]
        public void StartAndAspmValueRanges(string value, bool validStart, bool validAspm)
        {
            int parsed;
            Assert.Equal(validStart, FixExecutorService.IsValidServiceStartValue(value, out parsed));
            Assert.Equal(validAspm, FixExecutorService.IsValidAspmValue(value, out parsed));
        }

        /// <summary>
        /// Protection by name depends on the new start value: RpcSs is protected when set to 4 but
        /// not when set to 2. SysMain set to 4 is not protected, and an invalid name such as "a/b"
        /// counts as protected.
        /// </summary>
        [Theory]
        [InlineData("SysMain", 4, false)]
        [InlineData("RpcSs", 4, true)]
        [InlineData("RpcSs", 2, false)]
        [InlineData("a/b", 3, true)]
        public void ProtectedServicesByName(string name, int newStart, bool expected)
        {
            Assert.Equal(expected, FixExecutorService.IsProtectedSystemOrDriverService(name, newStart));
        }

        /// <summary>
        /// Protection is read from the service key's Type and Start: a kernel driver (Type 1) or a
        /// boot-start service (Start 0) is protected, while an own-process service (Type 16) with
        /// demand start (3) is not.
        /// </summary>
        [Theory]
        [InlineData(1, 3, true)]   // kernel driver
        [InlineData(16, 0, true)]  // boot start
        [InlineData(16, 3, false)] // ordinary own-process service
        public void ProtectedServicesByServiceKey(int type, int start, bool expected)
        {
            string key = @"SYSTEM\CurrentControlSet\Services\" + _tag;
            // The tagged service key does not exist yet, so the guard records deleting the whole
            // key tree; that also removes Start, even though only Type is named here.
            _reg.Track(Registry.LocalMachine, key, "Type");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("Type", type);
                k.SetValue("Start", start);
            }
            Assert.Equal(expected, FixExecutorService.IsProtectedSystemOrDriverService(_tag, 4));
        }

        /// <summary>
        /// Whether an item needs admin follows where its change is written: HKCU registry writes do
        /// not, HKLM writes and service start changes do, and a RequiresAdmin flag on the item or
        /// on the action forces it. Quarantining a startup file outside system folders does not.
        /// </summary>
        [Theory]
        [InlineData("SetRegistryDword", @"HKCU\Software\X", false, false, false)]
        [InlineData("SetRegistryDword", @"HKLM\SOFTWARE\X", false, false, true)]
        [InlineData("SetRegistryDword", @"HKCU\Software\X", true, false, true)]
        [InlineData("DeleteRegistryValue", @"HKCU\Software\X", false, true, true)]
        [InlineData("SetServiceStart", "SysMain", false, false, true)]
        [InlineData("QuarantineStartupFile", "/tmp/App.lnk", false, false, false)]
        public void ItemRequiresAdminFollowsRestoreScope(string type, string target, bool itemFlag, bool actionFlag, bool expected)
        {
            var item = new OptimizationItem { RequiresAdmin = itemFlag, Actions = { new FixAction { ActionType = type, TargetKey = target, RequiresAdmin = actionFlag } } };
            Assert.Equal(expected, FixExecutorService.ItemRequiresAdmin(item));
        }

        private static object GetValue(string key, string name)
        {
            // Returns null when either the key or the value is missing; a DWORD comes back as a
            // boxed int, which is why the asserts compare against int literals.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name);
        }

        private static void SetValue(string key, string name, object value)
        {
            // SetValue with an int writes a DWORD and with a string writes a REG_SZ, which matches
            // what the fixes and the startup scanner read back.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
        }

        /// <summary>
        /// Remembers each tracked value (or the first missing key above it) before a test writes,
        /// and puts it back on Dispose: old values rewritten, new values and new keys removed.
        /// </summary>
        private sealed class RegistryGuard : IDisposable
        {
            /// <summary>
            /// Undo steps in the order they were recorded; Dispose runs them backwards.
            /// </summary>
            private readonly List<Action> _undo = new List<Action>();

            public void Track(RegistryKey root, string key, string valueName)
            {
                // Walks the key from its top part down. At the first prefix that does not exist,
                // it records deleting that prefix's tree and stops, because everything below it is
                // new. For example, with Software present and "Software\PelviMexTest_3fa2c1"
                // absent, Dispose deletes that tagged key.
                string[] parts = key.Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    string path = string.Join("\\", parts, 0, i);
                    using (RegistryKey k = root.OpenSubKey(path))
                    {
                        if (k == null)
                        {
                            _undo.Add(() => root.DeleteSubKeyTree(path, false));
                            return;
                        }
                    }
                }

                using (RegistryKey k = root.OpenSubKey(key))
                {
                    // Read without expanding environment names so an expandable string is restored
                    // exactly; the kind is saved too, so SetValue writes back the same registry
                    // type rather than inferring one.
                    object old = k.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind kind = old == null ? RegistryValueKind.Unknown : k.GetValueKind(valueName);
                    _undo.Add(() =>
                    {
                        using (RegistryKey w = root.CreateSubKey(key))
                        {
                            // A value that was absent before is deleted; passing false means no
                            // exception if it is already gone.
                            if (old == null) w.DeleteValue(valueName, false);
                            else w.SetValue(valueName, old, kind);
                        }
                    });
                }
            }

            public void Dispose()
            {
                // Running backwards puts values back before any key-tree deletion recorded
                // earlier. Each step's exception is swallowed so one failure still lets the rest
                // of the registry be restored.
                for (int i = _undo.Count - 1; i >= 0; i--)
                {
                    try { _undo[i](); } catch { }
                }
            }
        }
    }
}
