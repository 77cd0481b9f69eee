/*
 * Background job that is also a child job and a prolonged action, exposing an ILocalMount.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;

namespace Replay.Core.Implementation.Mounts
{
	public interface ILocalMountVolumeImageJob : IBackgroundJob, IChildBackgroundJob, IProlongedAction
	{
		ILocalMount LocalMount { get; }
	}
}
