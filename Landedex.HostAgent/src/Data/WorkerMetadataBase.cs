using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.HostAgent.Data
{
    /// <summary>
    /// The state every worker keeps. The worker name is the key, so names are unique across all
    /// clouds. A new row starts in the Create status.
    /// </summary>
    public class WorkerMetadataBase
    {
        [Key]
        public string WorkerName { get; set; }

        public int CloudId { get; set; }

        public Cloud Cloud { get; set; }

        public WorkerStatus Status { get; set; }

        public DateTime StatusUpdated { get; set; }

        public string WorkerId { get; set; }

        public bool WorkerV2 { get; set; }

        public string JobId { get; set; }

        public string JobName { get; set; }

        /// <summary>
        /// In minutes.
        /// </summary>
        public int JobTimeout { get; set; }

        public string LastError { get; set; }

        public string LastException { get; set; }
    }
}
