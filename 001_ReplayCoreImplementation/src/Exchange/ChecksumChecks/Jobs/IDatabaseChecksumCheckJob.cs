namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    /// <summary>
    /// The checksum check of one mail database, a child of the checksum check of a recovery point.
    /// </summary>
    public interface IDatabaseChecksumCheckJob : IExchangeDatabaseCheckJob
    {
    }
}
