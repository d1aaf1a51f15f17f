/*
 * Holds the settings a worker's virtual machine is built from: its image, generation and sizing,
 * disk and memory limits, and its network adapter and address settings. The class has no logic of
 * its own, so each value is only what its caller assigns; unset numbers stay 0, flags stay false
 * and strings stay null.
 */
namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// How a worker's VM is made. A job's WorkerConfig sets the int and bool properties by name.
    /// </summary>
    public class WorkerConfiguration
    {
        public bool Preheated { get; set; }

        public int Generation { get; set; }

        public int RamMB { get; set; }

        public int CpuCount { get; set; }

        public bool NestedVirtualizationEnabled { get; set; }

        /// <summary>
        /// Because it is a string, ImagePath is not among the properties a job's WorkerConfig can
        /// set by name.
        /// </summary>
        public string ImagePath { get; set; }

        public string ImageOsType { get; set; }

        public string ImageDirectory { get; set; }

        public string WorkerDirectory { get; set; }

        public int MaxIOPS { get; set; }

        public int MaxRamMB { get; set; }

        public int NetworkVlan { get; set; }

        public bool VmqEnabled { get; set; }

        public bool DisableNetbios { get; set; }

        public bool MacAddressSpoofingEnabled { get; set; }

        public string NetworkSwitchName { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string DefaultGateway { get; set; }

        public string DnsServerPrimary { get; set; }

        public string DnsServerSecondary { get; set; }
    }
}
