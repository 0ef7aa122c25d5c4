/*
 * Bundles two process lists and a desktop window manager diagnosis as settable properties; the
 * constructor gives each a fresh object, so a new result holds no nulls.
 */
using System.Collections.Generic;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    public class ProcessSnapshotScanResult
    {
        public List<ProcessMemoryItem> TopMemoryProcesses { get; set; }
        public List<CpuBurnerProcessItem> TopCpuBurners { get; set; }
        public DwmHealthDiagnosis DwmHealth { get; set; }

        public ProcessSnapshotScanResult()
        {
            TopMemoryProcesses = new List<ProcessMemoryItem>();
            TopCpuBurners = new List<CpuBurnerProcessItem>();
            // The diagnosis also starts as a default instance rather than null.
            DwmHealth = new DwmHealthDiagnosis();
        }
    }
}
