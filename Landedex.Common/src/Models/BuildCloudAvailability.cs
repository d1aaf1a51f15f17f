namespace Landedex.Models
{
    /// <summary>
    /// How many of a cloud's workers can take a job now, and how many cannot.
    /// </summary>
    public class BuildCloudAvailability
    {
        public int BuildCloudId { get; set; }

        public int AvailableWorkers { get; set; }

        public int BusyWorkers { get; set; }
    }
}
