namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// The order in which the nightly jobs start, first to last.
    /// </summary>
    public enum NightlyJobPriority
    {
        First = 0,
        DeferredDeleteNightlyJob = 10,
        HyperVRegistryClean = 20,
        Normal = 30,
        Medium = 40,
        LogTruncation = 50,
        OracleLogTruncation = 55,
        OracleIntegrityCheck = 60,
        Low = 70,
        Optional = 80
    }
}
