using System.Collections.Generic;

namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// The Hyper-V part of a cloud's settings ("hyperV"). Image paths that are not absolute are
    /// taken from Images.Directory, which also receives exported snapshots; each worker's disks go
    /// to a folder of its own under VmConfiguration.WorkersDirectory.
    /// </summary>
    public class HyperVSettings
    {
        public ImagesSettings Images { get; set; } = new ImagesSettings();

        public VmConfigurationSettings VmConfiguration { get; set; } = new VmConfigurationSettings();

        public NetworkingSettings Networking { get; set; } = new NetworkingSettings();

        public class ImagesSettings
        {
            public string Directory { get; set; }
        }

        public class VmConfigurationSettings
        {
            public string WorkersDirectory { get; set; }

            public int Generation { get; set; } = 2;

            public int CpuCores { get; set; } = 2;

            public int RamMB { get; set; } = 4096;

            public int? MaxRamMB { get; set; }

            public int MaxIOPS { get; set; }

            public bool NestedVirtualizationEnabled { get; set; }

            public bool VmqEnabled { get; set; }
        }

        /// <summary>
        /// Workers take their static addresses from IpAddresses in turn; a worker without one gets
        /// its address by DHCP.
        /// </summary>
        public class NetworkingSettings
        {
            public string SwitchName { get; set; }

            public int Vlan { get; set; }

            public bool MacAddressSpoofingEnabled { get; set; }

            public bool DisableNetbios { get; set; }

            public List<string> IpAddresses { get; set; } = new List<string>();

            public string SubnetMask { get; set; }

            public string DefaultGateway { get; set; }

            public string DnsServerPrimary { get; set; }

            public string DnsServerSecondary { get; set; }
        }
    }

    public class HyperVCloudSettings : CloudSettings
    {
        public HyperVSettings HyperV { get; set; } = new HyperVSettings();
    }
}
