/*
 * Holds one saved snapshot: its id, a baseline flag, creation time as local and UTC text, a
 * summary, the machine name, a file path and the BackupActionRecord entries it carries.
 */
using System.Collections.Generic;

namespace PelviMex.Models
{
    public class BackupSnapshot
    {
        public string SnapshotId { get; set; }
        public bool IsBaseline { get; set; }
        public string CreatedAtLocal { get; set; }
        public string CreatedAtUtc { get; set; }
        public string Summary { get; set; }
        public string MachineName { get; set; }
        public string FilePath { get; set; }
        public List<BackupActionRecord> Records { get; set; }

        /// <summary>
        /// Every string starts empty and Records starts as an empty list, so a new snapshot never
        /// holds a null.
        /// </summary>
        public BackupSnapshot()
        {
            SnapshotId = string.Empty;
            CreatedAtLocal = string.Empty;
            CreatedAtUtc = string.Empty;
            Summary = string.Empty;
            MachineName = string.Empty;
            FilePath = string.Empty;
            Records = new List<BackupActionRecord>();
        }
    }
}
