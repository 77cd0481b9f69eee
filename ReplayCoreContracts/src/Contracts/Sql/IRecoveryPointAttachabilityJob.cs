using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The job that checks that the SQL Server databases of a recovery point attach.
    /// </summary>
    public interface IRecoveryPointAttachabilityJob : IParentAttachabilityJob
    {
    }
}
