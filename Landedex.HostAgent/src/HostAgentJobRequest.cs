namespace Landedex.HostAgent
{
    /// <summary>
    /// A job the server hands to one of a cloud's workers. WorkerId is the id the job's build
    /// agent will connect with; the worker takes it over. JobTimeout is in minutes.
    /// </summary>
    public class HostAgentJobRequest
    {
        public string WorkerId { get; set; }

        public string JobId { get; set; }

        public string JobName { get; set; }

        public int JobTimeout { get; set; }

        public string ImageName { get; set; }

        /// <summary>
        /// Worker settings for this job alone, as "Name=Value, Name=Value".
        /// </summary>
        public string WorkerConfig { get; set; }

        public int MaxDiskSizeMb { get; set; }

        public int MaxIncomingTrafficMb { get; set; }

        public int MaxOutgoingTrafficMb { get; set; }
    }
}
