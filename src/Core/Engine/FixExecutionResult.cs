/*
 * Carries a repair run's outcome as a plain settable object with no logic of its own; Success and
 * AppliedItemCount start as false and zero.
 */
using System.Collections.Generic;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// Message and SnapshotId start as empty strings and Logs as an empty list, so readers need no
    /// null checks unless a caller assigns null.
    /// </summary>
    public class FixExecutionResult
    {
        /// <summary>
        /// Gets or sets the Success.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Gets or sets the Message.
        /// </summary>
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the SnapshotId.
        /// </summary>
        public string SnapshotId { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the AppliedItemCount.
        /// </summary>
        public int AppliedItemCount { get; set; }
        /// <summary>
        /// Gets or sets the Logs.
        /// </summary>
        public List<string> Logs { get; set; } = new List<string>();
    }
}
