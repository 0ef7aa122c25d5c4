/*
 * Carries one event-log entry as read: log, provider, event id, a byte Level, creation time,
 * message and its properties as strings; strings and RawProperties start empty, not null.
 */
using System;
using System.Collections.Generic;

namespace PelviMex.Models
{
    public class RawEventRecord
    {
        public string LogName { get; set; }
        public string ProviderName { get; set; }
        public int EventId { get; set; }
        public byte Level { get; set; }
        public DateTime TimeCreated { get; set; }
        public string Message { get; set; }
        public List<string> RawProperties { get; set; }

        public RawEventRecord()
        {
            LogName = string.Empty;
            ProviderName = string.Empty;
            Message = string.Empty;
            RawProperties = new List<string>();
        }
    }
}
