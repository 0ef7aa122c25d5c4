/*
 * Describes one grouped event-log finding: the provider and event id it covers, how often it
 * occurred, its latest time as UTC and local text, user-facing title, description and advice, and
 * a mitigation flag with a note. Per-service timeout counts sit in ServiceTimeoutDetail entries
 * under AffectedServices.
 */
using System.Collections.Generic;

namespace PelviMex.Models
{
    public class EventFinding
    {
        public string Code { get; set; }
        public string ProviderName { get; set; }
        public int EventId { get; set; }
        public string Severity { get; set; }
        public int Count { get; set; }
        public string LatestTimeUtc { get; set; }
        public string LatestTimeLocal { get; set; }
        public string FriendlyTitle { get; set; }
        public string FriendlyDescription { get; set; }
        public string SuggestedAction { get; set; }
        public string SampleDetail { get; set; }
        public bool IsMitigated { get; set; }
        public string MitigationNote { get; set; }
        public List<ServiceTimeoutDetail> AffectedServices { get; set; }

        /// <summary>
        /// Severity starts as "Info" rather than empty and IsMitigated starts false.
        /// AffectedServices starts as an empty list, so it can be enumerated without a null check.
        /// </summary>
        public EventFinding()
        {
            Code = string.Empty;
            ProviderName = string.Empty;
            Severity = "Info";
            LatestTimeUtc = string.Empty;
            LatestTimeLocal = string.Empty;
            FriendlyTitle = string.Empty;
            FriendlyDescription = string.Empty;
            SuggestedAction = string.Empty;
            SampleDetail = string.Empty;
            IsMitigated = false;
            MitigationNote = string.Empty;
            AffectedServices = new List<ServiceTimeoutDetail>();
        }
    }

    /// <summary>
    /// One service name with its own Count, listed in a finding's AffectedServices.
    /// </summary>
    public class ServiceTimeoutDetail
    {
        public string ServiceName { get; set; }
        public int Count { get; set; }

        public ServiceTimeoutDetail()
        {
            ServiceName = string.Empty;
        }
    }
}
