/*
 * The request that the unelevated window writes for the elevated worker (--elevated-exec), and
 * the response the worker writes back. Both go through JavaScriptSerializer, so they keep public
 * parameterless constructors and get/set properties.
 */
using System.Collections.Generic;
using PelviMex.Models;

namespace PelviMex.Core.SystemUtil
{
    public class ElevatedOperationRequest
    {
        /// <summary>
        /// ApplyFixes, OneClickSafeFix, RestoreSnapshot, CleanJunk, DeepRepair or
        /// CreateSystemRestorePoint.
        /// </summary>
        public string OperationType { get; set; }
        public string BackupDir { get; set; }
        public string LicenseToken { get; set; }
        public string ResponseFilePath { get; set; }
        public string ProgressLogFilePath { get; set; }
        public string SnapshotFilePath { get; set; }
        /// <summary>All, UserOnly or SystemOnly.</summary>
        public string RestoreScope { get; set; }
        public string DeepRepairAction { get; set; }
        public string RestorePointDescription { get; set; }
        public List<OptimizationItem> OptimizationItems { get; set; }
        public List<string> JunkCategoryIds { get; set; }
    }

    public class ElevatedOperationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool CancelledByUser { get; set; }
        public string ResultCategory { get; set; }
        public string SnapshotId { get; set; }
        public int AppliedFixCount { get; set; }
        public bool RecommendReboot { get; set; }
        /// <summary>Starts as an empty list, so the worker can add lines to a new response.</summary>
        public List<string> Logs { get; set; } = new List<string>();
        public List<JunkCleanResult> JunkResults { get; set; }
    }
}
