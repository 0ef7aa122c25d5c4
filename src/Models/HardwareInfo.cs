/*
 * Collects a machine snapshot: OS and CPU identity, memory totals and usage, RAM slot layout, the
 * heaviest processes, battery health, GPU names, a set of tuning values, system-drive space and
 * per-drive health. HardwareInfo is the root and owns one RamSlotInfo, one BatteryHealthInfo and
 * lists of ProcessMemoryItem, GPU names and DriveHealthInfo. Its constructor creates every one of
 * these, so nested members are never null on a new instance. The tuning values are int?, so an
 * unset value stays distinct from a stored 0.
 */
using System.Collections.Generic;

namespace PelviMex.Models
{
    public class HardwareInfo
    {
        public string MachineName { get; set; }
        public string OsCaption { get; set; }
        public string OsVersion { get; set; }
        public string OsArchitecture { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuLogicalProcessors { get; set; }
        public long TotalMemoryMB { get; set; }
        public long AvailableMemoryMB { get; set; }
        public double MemoryUsagePercent { get; set; }
        public RamSlotInfo RamSlots { get; set; }
        public List<ProcessMemoryItem> TopMemoryProcesses { get; set; }
        public BatteryHealthInfo Battery { get; set; }
        public List<string> GpuNames { get; set; }
        public bool HasAmdGpu { get; set; }
        public string AmdClassRegSubPath { get; set; }
        /// <summary>
        /// AmdEnableUlps and AmdEnableUlpsNA are held apart, so each can be set or left null on its
        /// own.
        /// </summary>
        public int? AmdEnableUlps { get; set; }
        public int? AmdEnableUlpsNA { get; set; }
        public int? HiberbootEnabled { get; set; }
        public int? SvcHostSplitThresholdInKB { get; set; }
        public int? TdrDelay { get; set; }
        public int? PcieAspmAc { get; set; }
        /// <summary>
        /// These three flags default to false, so an instance that is never filled in asks for none
        /// of these optimizations.
        /// </summary>
        public bool PrivacyAdsOptimizationNeeded { get; set; }
        public bool DeliveryOptimizationNeeded { get; set; }
        public bool BackgroundAppsOptimizationNeeded { get; set; }
        public bool SystemDriveIsSsd { get; set; }
        public double SystemDriveFreeGB { get; set; }
        public double SystemDriveFreePercent { get; set; }
        public List<DriveHealthInfo> Drives { get; set; }

        public HardwareInfo()
        {
            MachineName = string.Empty;
            OsCaption = string.Empty;
            OsVersion = string.Empty;
            OsArchitecture = string.Empty;
            CpuName = string.Empty;
            RamSlots = new RamSlotInfo();
            TopMemoryProcesses = new List<ProcessMemoryItem>();
            Battery = new BatteryHealthInfo();
            GpuNames = new List<string>();
            AmdClassRegSubPath = string.Empty;
            Drives = new List<DriveHealthInfo>();
        }
    }

    /// <summary>
    /// Space and health figures for one drive, kept in HardwareInfo.Drives; IsSystemDrive marks the
    /// system drive's entry.
    /// </summary>
    public class DriveHealthInfo
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string MediaType { get; set; }
        public string HealthStatus { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public double FreePercent { get; set; }
        public bool IsSystemDrive { get; set; }
        public int TemperatureC { get; set; }
        public int WearPercent { get; set; }
        public int PowerOnHours { get; set; }
        public long ReadErrorsUncorrected { get; set; }

        /// <summary>
        /// TemperatureC, WearPercent, PowerOnHours and ReadErrorsUncorrected start at -1, so a
        /// reading that was never filled in can be told from a real 0. MediaType starts as
        /// "Unknown" and HealthStatus as "Healthy", so a drive reads as healthy unless something
        /// sets it otherwise.
        /// </summary>
        public DriveHealthInfo()
        {
            Name = string.Empty;
            Label = string.Empty;
            MediaType = "Unknown";
            HealthStatus = "Healthy";
            TemperatureC = -1;
            WearPercent = -1;
            PowerOnHours = -1;
            ReadErrorsUncorrected = -1;
        }
    }

    /// <summary>
    /// Stores slot counts and text for installed memory. TotalSlots, UsedSlots and EmptySlots are
    /// set separately and are not checked against each other, so whoever fills them must keep used
    /// plus empty equal to total.
    /// </summary>
    public class RamSlotInfo
    {
        public int TotalSlots { get; set; }
        public int UsedSlots { get; set; }
        public int EmptySlots { get; set; }
        public string ModuleSummary { get; set; }
        public string UpgradeHint { get; set; }

        public RamSlotInfo()
        {
            ModuleSummary = string.Empty;
            UpgradeHint = string.Empty;
        }
    }

    /// <summary>
    /// One process name with its instance count and working set in MB, so several processes of the
    /// same name fit in one entry.
    /// </summary>
    public class ProcessMemoryItem
    {
        public string ProcessName { get; set; }
        public int InstanceCount { get; set; }
        public double WorkingSetMB { get; set; }

        public ProcessMemoryItem()
        {
            ProcessName = string.Empty;
        }
    }

    /// <summary>
    /// Battery capacities in mWh, with health and charge figures and display text. HasBattery
    /// starts false and all numbers start at 0, so an instance that is never filled in reads as a
    /// machine without a battery.
    /// </summary>
    public class BatteryHealthInfo
    {
        public bool HasBattery { get; set; }
        public int DesignCapacityMwh { get; set; }
        public int FullChargedCapacityMwh { get; set; }
        public double HealthPercent { get; set; }
        public int ChargePercent { get; set; }
        public string StatusLabel { get; set; }
        public string SummaryText { get; set; }
        public string AdviceText { get; set; }

        public BatteryHealthInfo()
        {
            StatusLabel = string.Empty;
            SummaryText = string.Empty;
            AdviceText = string.Empty;
        }
    }
}
