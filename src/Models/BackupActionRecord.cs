/*
 * One backed-up change inside a snapshot: what kind of action it was (RegistryValue,
 * ServiceConfig, PowerAspm or StartupShortcut), what it touched, and the state before the change
 * that a restore puts back.
 */
namespace PelviMex.Models
{
    public class BackupActionRecord
    {
        public string ActionType { get; set; }
        public string TargetKey { get; set; }
        public string ValueName { get; set; }
        public string Description { get; set; }
        public bool ExistedBefore { get; set; }
        public string OriginalValueKind { get; set; }
        public string OriginalValue { get; set; }
        public int? OriginalDelayedAutostart { get; set; }
        public bool? OriginalServiceRunning { get; set; }
        public string QuarantinePath { get; set; }

        /// <summary>
        /// Every string starts empty, like BackupSnapshot, so a new record never holds a null
        /// string.
        /// </summary>
        public BackupActionRecord()
        {
            ActionType = string.Empty;
            TargetKey = string.Empty;
            ValueName = string.Empty;
            Description = string.Empty;
            OriginalValueKind = string.Empty;
            OriginalValue = string.Empty;
            QuarantinePath = string.Empty;
        }
    }
}
