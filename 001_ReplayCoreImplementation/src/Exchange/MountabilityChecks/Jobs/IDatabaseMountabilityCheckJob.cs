namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    /// <summary>
    /// The mountability check of one mail database, a child of the mountability check of a recovery point.
    /// </summary>
    public interface IDatabaseMountabilityCheckJob : IExchangeDatabaseCheckJob
    {
    }
}
