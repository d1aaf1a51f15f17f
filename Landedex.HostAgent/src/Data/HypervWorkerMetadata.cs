/*
 * Hyper-V workers' rows share the Workers table with other worker kinds and are told apart by the
 * Discriminator column; like the Parallels and VMware rows, this class declares its own
 * CreateIdleWorker, CustomImage, ImagePath and Preheated instead of sharing them through the base.
 */
namespace Landedex.HostAgent.Data
{
    /// <summary>
    /// A Hyper-V worker's VM settings and the resource use of its current job.
    /// </summary>
    public class HypervWorkerMetadata : WorkerMetadataBase
    {
        public int CpuCount { get; set; }
        /// <summary>
        /// Each Avg and Max pair is two separate columns, and nothing here keeps Avg at or below
        /// Max.
        /// </summary>
        public int CpuGuestRunTimeAvg { get; set; }
        public bool CreateIdleWorker { get; set; }
        public bool CustomImage { get; set; }
        /// <summary>
        /// Addresses and masks are kept as text and are not parsed or checked here.
        /// </summary>
        public string DefaultGateway { get; set; }
        public bool DisableNetbios { get; set; }
        /// <summary>
        /// Rates and IOPS are int, which tops out at 2,147,483,647, so a rate above about 2 GB a
        /// second would not fit.
        /// </summary>
        public int DiskReadBytesSecAvg { get; set; }
        public int DiskReadBytesSecMax { get; set; }
        /// <summary>
        /// Totals are long because a job that reads 3 GB (3,221,225,472 bytes) is already past
        /// int's 2,147,483,647 limit.
        /// </summary>
        public long DiskReadBytesTotal { get; set; }
        public int DiskReadIopsAvg { get; set; }
        public int DiskReadIopsMax { get; set; }
        public long DiskSizeBytesTotal { get; set; }
        public int DiskWriteBytesSecAvg { get; set; }
        public int DiskWriteBytesSecMax { get; set; }
        public long DiskWriteBytesTotal { get; set; }
        public int DiskWriteIopsAvg { get; set; }
        public int DiskWriteIopsMax { get; set; }
        public string DnsServerPrimary { get; set; }
        public string DnsServerSecondary { get; set; }
        public int Generation { get; set; }
        public string ImageDirectory { get; set; }
        public string ImageOsType { get; set; }
        public string ImagePath { get; set; }
        public string IpAddress { get; set; }
        public bool MacAddressSpoofingEnabled { get; set; }
        /// <summary>
        /// Quotas are in megabytes, not bytes like the counters above, so an int holds up to about
        /// 2 PB.
        /// </summary>
        public int MaxDiskSizeQuotaMb { get; set; }
        public int MaxIOPS { get; set; }
        public int MaxIncomingTrafficQuotaMb { get; set; }
        public int MaxOutgoingTrafficQuotaMb { get; set; }
        public int MaxRamMB { get; set; }
        public int MemoryGuestVisibleMbytesAvg { get; set; }
        public int MemoryGuestVisibleMbytesMax { get; set; }
        public int MemoryPressureAvg { get; set; }
        public int MemoryPressureMax { get; set; }
        public bool NestedVirtualizationEnabled { get; set; }
        public int NetworkReceivedBytesSecAvg { get; set; }
        public int NetworkReceivedBytesSecMax { get; set; }
        public long NetworkReceivedBytesTotal { get; set; }
        public int NetworkSentBytesSecAvg { get; set; }
        public int NetworkSentBytesSecMax { get; set; }
        public long NetworkSentBytesTotal { get; set; }
        public string NetworkSwitchName { get; set; }
        /// <summary>
        /// An int, so a row where no VLAN was ever set holds 0.
        /// </summary>
        public int NetworkVlan { get; set; }
        public string Partition { get; set; }
        public bool Preheated { get; set; }
        public string QueueName { get; set; }
        public int RamMB { get; set; }
        public int SampleCounter { get; set; }
        public string SubnetMask { get; set; }
        public bool VmqEnabled { get; set; }
        public string WorkerDirectory { get; set; }
    }
}
