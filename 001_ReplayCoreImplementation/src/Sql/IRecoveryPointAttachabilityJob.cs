using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Sql
{
	/// <summary>
	/// A job that checks the attachability of the SQL Server databases of a recovery point; a parent
	/// attachability job, as the nightly one is.
	/// </summary>
	public interface IRecoveryPointAttachabilityJob : IParentAttachabilityJob
	{
	}
}
