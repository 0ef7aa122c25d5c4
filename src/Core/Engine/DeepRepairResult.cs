/*
 * Plain mutable record of one deep repair run, whose constructor gives each fresh instance empty
 * text and an empty log list instead of nulls.
 */
using System.Collections.Generic;

namespace PelviMex.Core.Engine
{
    public class DeepRepairResult
    {
        public bool Success { get; set; }
        public bool RecommendReboot { get; set; }

        public string Category { get; set; }
        public string SummaryMessage { get; set; }
        public List<string> Logs { get; set; }

        public DeepRepairResult()
        {
            Category = string.Empty;
            SummaryMessage = string.Empty;
            // Public setters still let callers replace these with null later.
            Logs = new List<string>();
        }
    }
}
