namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Where the agent's server is and which worker it is, as its worker's host gave them.
    /// </summary>
    public class WorkerMetadata
    {
        public string LandedexUrl { get; set; }

        public string WorkerId { get; set; }
    }
}
