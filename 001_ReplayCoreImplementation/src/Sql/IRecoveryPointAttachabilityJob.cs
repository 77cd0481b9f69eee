using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Sql
{
	/// <summary>
	/// A job that checks the attachability of the SQL Server databases of a recovery point.
	/// </summary>
	public interface IRecoveryPointAttachabilityJob : IBackgroundJob
	{
	}
}
