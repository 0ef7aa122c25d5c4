/*
 * Defines the scan report and every part it holds. HealthReport is the root: it carries the score
 * with its grade and deductions, a HardwareInfo, lists of event findings, startup items, services,
 * junk categories, storage hotspots, large files, installed apps and optimization items, and a
 * HiddenCulpritReport. HiddenCulpritReport bundles five diagnostic layers and is the only type
 * here with logic. Its RecalculateSummary reads those layers and stores two counts, so it has to
 * run after the layers are filled. Constructors give every string a value and every list an
 * instance, so new objects hold no nulls.
 */
using System.Collections.Generic;

namespace PelviMex.Models
{
    /// <summary>
    /// One entry in the score breakdown: a category, a reason and the Points of that deduction,
    /// kept in HealthReport.Deductions.
    /// </summary>
    public class ScoreDeduction
    {
        public string Category { get; set; }
        public string Reason { get; set; }
        public int Points { get; set; }

        public ScoreDeduction()
        {
            Category = string.Empty;
            Reason = string.Empty;
        }
    }

    /// <summary>
    /// One CPU sample split into kernel and user shares. HasSample starts false, so a diagnosis
    /// with no sample can be told from one that measured 0.
    /// </summary>
    public class KernelLoadDiagnosis
    {
        public bool HasSample { get; set; }
        public double TotalCpuPercent { get; set; }
        public double KernelCpuPercent { get; set; }
        public double UserCpuPercent { get; set; }
        public bool IsWarning { get; set; }
        public string StatusLabel { get; set; }
        public string PlainExplanation { get; set; }
        public string AdviceText { get; set; }

        public KernelLoadDiagnosis()
        {
            StatusLabel = string.Empty;
            PlainExplanation = string.Empty;
            AdviceText = string.Empty;
        }
    }

    /// <summary>
    /// One process from the CPU-time ranking. TotalCpuMinutes holds the number and FormattedCpuTime
    /// holds display text. IsNotableBurner is the only flag RecalculateSummary counts.
    /// </summary>
    public class CpuBurnerProcessItem
    {
        public string ProcessName { get; set; }
        public int Pid { get; set; }
        public double TotalCpuMinutes { get; set; }
        public string FormattedCpuTime { get; set; }
        public double WorkingSetMB { get; set; }
        public bool IsNotableBurner { get; set; }
        public string CategoryHint { get; set; }

        public CpuBurnerProcessItem()
        {
            ProcessName = string.Empty;
            FormattedCpuTime = string.Empty;
            CategoryHint = string.Empty;
        }
    }

    /// <summary>
    /// Repeated failures of one target, with its event id, crash count and latest time. Any item in
    /// CrashLoops adds a warning layer in RecalculateSummary, whatever its CrashCount or
    /// IsTaiwanCriticalComponent.
    /// </summary>
    public class CrashLoopItem
    {
        public string TargetName { get; set; }
        public string SourceType { get; set; }
        public int EventId { get; set; }
        public int CrashCount { get; set; }
        public string LatestTimeLocal { get; set; }
        public string LatestTimeUtc { get; set; }
        public string ComponentLabel { get; set; }
        public string PlainExplanation { get; set; }
        public string SafeAdvice { get; set; }
        public bool IsTaiwanCriticalComponent { get; set; }

        public CrashLoopItem()
        {
            TargetName = string.Empty;
            SourceType = string.Empty;
            LatestTimeLocal = string.Empty;
            LatestTimeUtc = string.Empty;
            ComponentLabel = string.Empty;
            PlainExplanation = string.Empty;
            SafeAdvice = string.Empty;
        }
    }

    /// <summary>
    /// Physical and commit memory, each as used GB, total GB and percent. State starts as
    /// "Unavailable" and HasData as false. RecalculateSummary reads only IsWarning, never State.
    /// </summary>
    public class MemoryPressureDiagnosis
    {
        public bool HasData { get; set; }
        public double PhysicalTotalGb { get; set; }
        public double PhysicalUsedGb { get; set; }
        public double PhysicalUsedPercent { get; set; }
        public double CommitTotalGb { get; set; }
        public double CommitUsedGb { get; set; }
        public double CommitUsedPercent { get; set; }
        public string State { get; set; }
        public bool IsWarning { get; set; }
        public string StatusLabel { get; set; }
        public string PlainExplanation { get; set; }
        public string AdviceText { get; set; }

        public MemoryPressureDiagnosis()
        {
            State = "Unavailable";
            StatusLabel = string.Empty;
            PlainExplanation = string.Empty;
            AdviceText = string.Empty;
        }
    }

    /// <summary>
    /// TotalCpuMinutes starts at -1 rather than 0, so an instance that was never given a CPU figure
    /// differs from one that measured no CPU time. Detected and AccessLimited are separate flags
    /// and both start false.
    /// </summary>
    public class DwmHealthDiagnosis
    {
        public bool Detected { get; set; }
        public bool AccessLimited { get; set; }
        public double WorkingSetMB { get; set; }
        public double TotalCpuMinutes { get; set; }
        public string FormattedCpuTime { get; set; }
        public bool IsWarning { get; set; }
        public string StatusLabel { get; set; }
        public string PlainExplanation { get; set; }
        public string AdviceText { get; set; }

        public DwmHealthDiagnosis()
        {
            TotalCpuMinutes = -1d;
            FormattedCpuTime = string.Empty;
            StatusLabel = string.Empty;
            PlainExplanation = string.Empty;
            AdviceText = string.Empty;
        }
    }

    /// <summary>
    /// NotableCpuBurnerCount and WarningLayerCount are derived from the other members but stored.
    /// They go stale whenever the layers change and are not refreshed until RecalculateSummary runs
    /// again.
    /// </summary>
    public class HiddenCulpritReport
    {
        public KernelLoadDiagnosis KernelLoad { get; set; }
        public List<CpuBurnerProcessItem> TopCpuBurners { get; set; }
        public int NotableCpuBurnerCount { get; set; }
        public List<CrashLoopItem> CrashLoops { get; set; }
        public MemoryPressureDiagnosis MemoryPressure { get; set; }
        public DwmHealthDiagnosis DwmHealth { get; set; }
        public int WarningLayerCount { get; set; }

        /// <summary>
        /// Every layer and list is created here. The null checks in RecalculateSummary only come
        /// into play if a caller later assigns null.
        /// </summary>
        public HiddenCulpritReport()
        {
            KernelLoad = new KernelLoadDiagnosis();
            TopCpuBurners = new List<CpuBurnerProcessItem>();
            CrashLoops = new List<CrashLoopItem>();
            MemoryPressure = new MemoryPressureDiagnosis();
            DwmHealth = new DwmHealthDiagnosis();
        }

        /// <summary>
        /// Counts notable burners, then counts how many of the five layers are in warning. For
        /// example, with three burners of which two are notable, a kernel warning, no crash loops,
        /// memory not in warning and DWM in warning, it stores 2 and 3.
        /// </summary>
        public void RecalculateSummary()
        {
            // Burners are counted first because the burner-layer test below reads
            // NotableCpuBurnerCount and would otherwise see the old value.
            int burners = 0;
            if (TopCpuBurners != null)
            {
                for (int i = 0; i < TopCpuBurners.Count; i++)
                {
                    // Null entries are skipped and not counted, so a list holding nulls never
                    // throws here.
                    if (TopCpuBurners[i] != null && TopCpuBurners[i].IsNotableBurner)
                    {
                        burners++;
                    }
                }
            }
            NotableCpuBurnerCount = burners;

            // Each layer adds at most one, so WarningLayerCount stays between 0 and 5 however long
            // the lists are; many notable burners still count as one layer.
            int warnings = 0;
            if (KernelLoad != null && KernelLoad.IsWarning) warnings++;
            if (NotableCpuBurnerCount > 0) warnings++;
            // A non-empty CrashLoops list is enough to count this layer; no per-item flag is
            // checked.
            if (CrashLoops != null && CrashLoops.Count > 0) warnings++;
            if (MemoryPressure != null && MemoryPressure.IsWarning) warnings++;
            if (DwmHealth != null && DwmHealth.IsWarning) warnings++;
            WarningLayerCount = warnings;
        }
    }

    /// <summary>
    /// Root of one scan. Score, Grade and GradeLabel are independent properties, and nothing in
    /// this class derives one from another.
    /// </summary>
    public class HealthReport
    {
        public string AppVersion { get; set; }
        public string ScanTimeLocal { get; set; }
        public string ScanTimeUtc { get; set; }
        public bool IsElevated { get; set; }
        /// <summary>
        /// Score starts at 0 while Grade starts as "Green", so whoever sets Score must also set
        /// Grade and GradeLabel to keep them consistent.
        /// </summary>
        public int Score { get; set; }
        public string Grade { get; set; }
        public string GradeLabel { get; set; }
        public string HeadlineSummary { get; set; }
        public List<ScoreDeduction> Deductions { get; set; }
        public HardwareInfo Hardware { get; set; }
        public List<EventFinding> EventFindings { get; set; }
        public List<StartupItem> StartupItems { get; set; }
        public List<ServiceStatusItem> Services { get; set; }
        public List<JunkCategory> JunkCategories { get; set; }
        public List<StorageHotspotItem> StorageHotspots { get; set; }
        public List<LargeFileItem> LargeFiles { get; set; }
        public List<InstalledAppItem> InstalledApps { get; set; }
        public List<OptimizationItem> OptimizationItems { get; set; }
        public HiddenCulpritReport HiddenCulprits { get; set; }
        /// <summary>
        /// TotalReclaimableBytes, ActionableOptimizationCount and ProtectedItemCount are plain
        /// stored values. No code here sums them from JunkCategories or OptimizationItems, so they
        /// go stale if those lists change after the values are set.
        /// </summary>
        public long TotalReclaimableBytes { get; set; }
        public int ActionableOptimizationCount { get; set; }
        public int ProtectedItemCount { get; set; }
        public List<string> ScanWarnings { get; set; }

        public HealthReport()
        {
            // AppVersion is a fixed literal set here and is not read from the assembly.
            AppVersion = "1.7.0";
            ScanTimeLocal = string.Empty;
            ScanTimeUtc = string.Empty;
            Grade = "Green";
            // The default label goes with the default "Green" grade; changing either default means
            // changing both.
            GradeLabel = "狀況良好";
            HeadlineSummary = string.Empty;
            Deductions = new List<ScoreDeduction>();
            Hardware = new HardwareInfo();
            EventFindings = new List<EventFinding>();
            StartupItems = new List<StartupItem>();
            Services = new List<ServiceStatusItem>();
            JunkCategories = new List<JunkCategory>();
            StorageHotspots = new List<StorageHotspotItem>();
            LargeFiles = new List<LargeFileItem>();
            InstalledApps = new List<InstalledAppItem>();
            OptimizationItems = new List<OptimizationItem>();
            HiddenCulprits = new HiddenCulpritReport();
            ScanWarnings = new List<string>();
        }
    }

    /// <summary>
    /// Size here is in kilobytes, unlike the byte counts elsewhere in the report. The reason field
    /// is named ProtectReason, not ProtectedReason as on other items.
    /// </summary>
    public class InstalledAppItem
    {
        public string DisplayName { get; set; }
        public string Publisher { get; set; }
        public string DisplayVersion { get; set; }
        public long EstimatedSizeKB { get; set; }
        public string InstallDateFormatted { get; set; }
        public bool IsProtected { get; set; }
        public string ProtectReason { get; set; }

        public InstalledAppItem()
        {
            DisplayName = string.Empty;
            Publisher = string.Empty;
            DisplayVersion = string.Empty;
            InstallDateFormatted = string.Empty;
            ProtectReason = string.Empty;
        }
    }

    /// <summary>
    /// One cleanup category. DefaultSelected and IsSelected are separate flags and both start
    /// false; nothing here copies one into the other.
    /// </summary>
    public class JunkCategory
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string SafetyNote { get; set; }
        public bool DefaultSelected { get; set; }
        public bool IsSelected { get; set; }
        public bool RequiresAdmin { get; set; }
        public bool IsAppCache { get; set; }
        /// <summary>
        /// EstimatedBytes is a long, so totals past 2 GB fit; FileCount and SkippedCount are ints.
        /// </summary>
        public long EstimatedBytes { get; set; }
        public int FileCount { get; set; }
        public int SkippedCount { get; set; }
        public List<string> TargetPaths { get; set; }

        public JunkCategory()
        {
            Id = string.Empty;
            Title = string.Empty;
            Description = string.Empty;
            SafetyNote = string.Empty;
            TargetPaths = new List<string>();
        }
    }

    /// <summary>
    /// Outcome of cleaning one category. Success starts false, so a result counts as a failure
    /// until something sets it. SkippedBecauseRunning goes with RunningAppDisplayName.
    /// </summary>
    public class JunkCleanResult
    {
        public string CategoryId { get; set; }
        public string CategoryTitle { get; set; }
        public long BytesFreed { get; set; }
        public int FilesDeleted { get; set; }
        public int FilesSkipped { get; set; }
        /// <summary>
        /// Locked cache folders are counted apart from FilesSkipped.
        /// </summary>
        public int LockedCacheDirsSkipped { get; set; }
        public bool Success { get; set; }
        public bool SkippedBecauseRunning { get; set; }
        public string RunningAppDisplayName { get; set; }
        public string Message { get; set; }

        public JunkCleanResult()
        {
            CategoryId = string.Empty;
            CategoryTitle = string.Empty;
            RunningAppDisplayName = string.Empty;
            Message = string.Empty;
        }
    }

    /// <summary>
    /// One change in string form. DesiredValue stays text whatever its kind, and ValueKind, which
    /// defaults to "DWord", tells the applying code how to read it.
    /// </summary>
    public class FixAction
    {
        public string ActionType { get; set; }
        public string TargetKey { get; set; }
        public string ValueName { get; set; }
        public string DesiredValue { get; set; }
        public string ValueKind { get; set; }
        public string TargetDescription { get; set; }
        public bool RequiresAdmin { get; set; }

        public FixAction()
        {
            ActionType = string.Empty;
            TargetKey = string.Empty;
            ValueName = string.Empty;
            DesiredValue = string.Empty;
            ValueKind = "DWord";
            TargetDescription = string.Empty;
        }
    }

    /// <summary>
    /// One optimization with its wording, risk and the FixAction list it applies. RiskLevel starts
    /// as "Safe". DefaultSelected, IsSelected and IsAlreadyApplied are separate flags that all
    /// start false.
    /// </summary>
    public class OptimizationItem
    {
        public string Id { get; set; }
        public string RuleId { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string PlainExplanation { get; set; }
        public string ImpactSummary { get; set; }
        public string RiskLevel { get; set; }
        public bool IsProtected { get; set; }
        public string ProtectedReason { get; set; }
        public bool RequiresAdmin { get; set; }
        public bool DefaultSelected { get; set; }
        public bool IsSelected { get; set; }
        public bool IsAlreadyApplied { get; set; }
        public List<FixAction> Actions { get; set; }

        public OptimizationItem()
        {
            Id = string.Empty;
            RuleId = string.Empty;
            Category = string.Empty;
            Title = string.Empty;
            PlainExplanation = string.Empty;
            ImpactSummary = string.Empty;
            RiskLevel = "Safe";
            ProtectedReason = string.Empty;
            Actions = new List<FixAction>();
        }
    }

    /// <summary>
    /// One Windows service. StartType starts at 3 and CurrentState at "Unknown" until filled.
    /// DelayedAutostart is an int and starts at 0.
    /// </summary>
    public class ServiceStatusItem
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string ImagePath { get; set; }
        public int StartType { get; set; }
        public int DelayedAutostart { get; set; }
        public string CurrentState { get; set; }
        public bool IsProtected { get; set; }
        public string ProtectedReason { get; set; }

        public ServiceStatusItem()
        {
            ServiceName = string.Empty;
            DisplayName = string.Empty;
            ImagePath = string.Empty;
            StartType = 3;
            CurrentState = "Unknown";
            ProtectedReason = string.Empty;
        }
    }

    /// <summary>
    /// One startup entry. RegistryHive, RegistrySubKey and FilePath all start empty, so an empty
    /// value means that location field was not set. TargetExists, IsOrphan and IsKnownBloat are
    /// independent flags.
    /// </summary>
    public class StartupItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LocationType { get; set; }
        public string RegistryHive { get; set; }
        public string RegistrySubKey { get; set; }
        public string FilePath { get; set; }
        public string Command { get; set; }
        public string ExecutablePath { get; set; }
        public bool TargetExists { get; set; }
        public bool IsOrphan { get; set; }
        public bool IsKnownBloat { get; set; }
        public bool IsProtected { get; set; }
        public string ProtectedReason { get; set; }
        public bool RequiresAdmin { get; set; }

        public StartupItem()
        {
            Id = string.Empty;
            Name = string.Empty;
            LocationType = string.Empty;
            RegistryHive = string.Empty;
            RegistrySubKey = string.Empty;
            FilePath = string.Empty;
            Command = string.Empty;
            ExecutablePath = string.Empty;
            ProtectedReason = string.Empty;
        }
    }

    /// <summary>
    /// Category starts as "UserFolder". CanOpenFolder, IsTruncated and Exists are set to false
    /// explicitly, so a new hotspot reads as missing.
    /// </summary>
    public class StorageHotspotItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }
        public long SizeBytes { get; set; }
        public string Category { get; set; }
        public string BadgeText { get; set; }
        public string GuidanceText { get; set; }
        public bool CanOpenFolder { get; set; }
        public bool IsTruncated { get; set; }
        public bool Exists { get; set; }

        public StorageHotspotItem()
        {
            Id = string.Empty;
            Label = string.Empty;
            Path = string.Empty;
            Category = "UserFolder";
            BadgeText = string.Empty;
            GuidanceText = string.Empty;
            CanOpenFolder = false;
            IsTruncated = false;
            Exists = false;
        }
    }

    /// <summary>
    /// One large file, with its size in bytes and last-modified time held as local text.
    /// </summary>
    public class LargeFileItem
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public string FolderLabel { get; set; }
        public long SizeBytes { get; set; }
        public string LastModifiedLocal { get; set; }

        public LargeFileItem()
        {
            FileName = string.Empty;
            FullPath = string.Empty;
            FolderLabel = string.Empty;
            LastModifiedLocal = string.Empty;
        }
    }
}
