/*
 * Carries one job's resource figures as plain properties with no logic of their own: byte totals
 * as long, and per-second rates, IOPS and memory figures as int averages and peaks.
 */
namespace Landedex.Models
{
    /// <summary>
    /// A worker's resource use over one job: totals in bytes, per-second averages and peaks.
    /// </summary>
    public class BuildJobPerformanceCounterModel
    {
        /// <summary>
        /// Totals are long because an int stops at 2,147,483,647, about 2 GiB, which one job's
        /// traffic or disk use can pass.
        /// </summary>
        public long NetworkSentBytesTotal { get; set; }
        public long NetworkReceivedBytesTotal { get; set; }
        public long DiskSizeBytesTotal { get; set; }
        public long DiskReadBytesTotal { get; set; }
        public long DiskWriteBytesTotal { get; set; }
        /// <summary>
        /// Per-second rates stay int, which holds up to about 2 GiB per second.
        /// </summary>
        public int NetworkSentBytesSecAvg { get; set; }
        public int NetworkSentBytesSecMax { get; set; }
        public int NetworkReceivedBytesSecAvg { get; set; }
        public int NetworkReceivedBytesSecMax { get; set; }
        public int DiskReadBytesSecAvg { get; set; }
        public int DiskReadBytesSecMax { get; set; }
        public int DiskWriteBytesSecAvg { get; set; }
        public int DiskWriteBytesSecMax { get; set; }
        public int DiskReadIopsAvg { get; set; }
        public int DiskReadIopsMax { get; set; }
        public int DiskWriteIopsAvg { get; set; }
        public int DiskWriteIopsMax { get; set; }
        public int CpuGuestRuntimeAvg { get; set; }
        public int MemoryGuestVisibleMbytesAvg { get; set; }
        public int MemoryGuestVisibleMbytesMax { get; set; }
        public int MemoryPressureAvg { get; set; }
        public int MemoryPressureMax { get; set; }
    }
}
