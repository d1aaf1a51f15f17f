using System.Collections.Generic;

namespace Landedex.HostAgent
{
    /// <summary>
    /// What every kind of cloud reads from its configuration's Settings: how many workers it
    /// keeps, whether they are made ready before a job comes (preheated), how long a worker may
    /// take to start a job (seconds; 0 takes DefaultJobStartTimeout), and its images.
    /// </summary>
    public class CloudSettings
    {
        public int Workers { get; set; } = 1;

        public bool Preheated { get; set; }

        public int JobStartTimeout { get; set; }

        public List<CloudImage> Images { get; set; } = new List<CloudImage>();
    }

    /// <summary>
    /// An image a job can ask for by name. The default image is the one marked so, or else the
    /// first.
    /// </summary>
    public class CloudImage
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string OsType { get; set; }

        public bool IsDefault { get; set; }
    }
}
