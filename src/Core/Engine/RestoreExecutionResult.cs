/*
 * Holds the outcome of a restore run: a success flag, a message, restored and failed counts, and
 * log lines.
 */
using System.Collections.Generic;

namespace PelviMex.Core.Engine
{
    public class RestoreExecutionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int RestoredCount { get; set; }
        public int ErrorCount { get; set; }
        public List<string> Logs { get; set; }

        /// <summary>
        /// Message and Logs start empty rather than null, so callers can append right away.
        /// </summary>
        public RestoreExecutionResult()
        {
            Message = string.Empty;
            Logs = new List<string>();
        }
    }
}
