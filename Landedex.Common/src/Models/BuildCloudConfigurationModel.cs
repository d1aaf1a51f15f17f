using Newtonsoft.Json.Linq;

namespace Landedex.Models
{
    /// <summary>
    /// One build cloud of this host as the server configures it. CloudType picks the cloud class
    /// ("HyperV", "Docker", "Process", "Parallels", "VMware"), and Settings holds what that kind of
    /// cloud reads: its number of workers, images and own options.
    /// </summary>
    public class BuildCloudConfigurationModel
    {
        public int BuildCloudId { get; set; }

        public string Name { get; set; }

        public string CloudType { get; set; }

        public JObject Settings { get; set; }
    }
}
