// SKELETON (issue 5): signatures only, replaced by the real executor.
using System;
using System.Collections.Generic;
using PelviMex.Models;
namespace PelviMex.Core.Engine
{
    public class FixExecutorService
    {
        public FixExecutorService(BackupRestoreService backupSvc) { }
        public FixExecutionResult ExecuteSelectedItems(List<OptimizationItem> items) { throw new NotImplementedException(); }
        public static bool ItemRequiresAdmin(OptimizationItem item) { throw new NotImplementedException(); }
        public static string NormalizeRegistryKeyPath(string key) { throw new NotImplementedException(); }
        public static bool IsAllowedRegistryWriteTarget(string key, string valueName) { throw new NotImplementedException(); }
        public static bool IsAllowedStartupRunKey(string key) { throw new NotImplementedException(); }
        public static bool IsAllowedStartupFilePath(string path, IList<string> allowedRootsOverride) { throw new NotImplementedException(); }
        public static string TryExtractServiceNameFromRegistryPath(string key) { throw new NotImplementedException(); }
        public static void ReadServiceRegistryMetadata(string service, out string displayName, out string imagePath) { throw new NotImplementedException(); }
        public static bool IsValidServiceName(string name) { throw new NotImplementedException(); }
        public static bool IsValidServiceStartValue(string value, out int start) { throw new NotImplementedException(); }
        public static bool IsProtectedSystemOrDriverService(string name, int newStart) { throw new NotImplementedException(); }
        public static bool IsValidAspmValue(string value, out int aspm) { throw new NotImplementedException(); }
    }
}
