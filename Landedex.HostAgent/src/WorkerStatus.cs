namespace Landedex.HostAgent
{
    /// <summary>
    /// A worker's place in its state machine, stored as a number. Create is 0, so a new row
    /// starts there.
    /// </summary>
    public enum WorkerStatus
    {
        Create = 0,
        Creating = 1,
        Ready = 2,
        Reserved = 3,
        StartingJob = 4,
        Busy = 5,
        Recreate = 6,
        Maintenance = 7,
        Off = 8
    }
}
