namespace Landedex.Models
{
    /// <summary>
    /// The totals a job had reached when it went over one of its quotas.
    /// </summary>
    public class HostAgentJobQuotas
    {
        public long IncomingTrafficBytes { get; set; }

        public long OutgoingTrafficBytes { get; set; }

        public long DiskSizeBytes { get; set; }
    }
}
