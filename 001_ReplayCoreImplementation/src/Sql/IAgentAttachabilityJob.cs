using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Sql
{
	/// <summary>
	/// A child job of the nightly attachability check that checks the SQL Server databases of one agent.
	/// </summary>
	public interface IAgentAttachabilityJob : IChildBackgroundJob
	{
	}
}
