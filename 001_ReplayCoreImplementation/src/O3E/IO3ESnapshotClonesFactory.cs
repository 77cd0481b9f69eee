/*
 * Creates, cancels and deletes clones of volume snapshots, addressing finished clones by agent,
 * driver volume and epoch. Creation runs as a Task that yields a clone description. Unfinished
 * clones are listed per agent and deleted by snapshot name. Delete overloads may take an explicit
 * IO3EDevice, and the factory itself is disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
	public interface IO3ESnapshotClonesFactory : IDisposable
	{
		Task<O3ESnapshotCloneDescription> StartCreatingCloneOfSnapshot(IO3EVolumeSnapshot snapshot, bool forceStartCreation);

		bool CancelCreatingCloneOfSnapshot(Guid agentId, Guid driverVolumeId, uint epoch);

		void CancelCreatingOfAllClones();

		IEnumerable<string> GetUnfinishedClonesForAgent(Guid agentId);

		void DeleteUnfinishedClone(string snapshotName);

		void DeleteUnfinishedClone(string snapshotName, IO3EDevice device);

		void DeleteClone(Guid agentId, Guid driverVolumeId, uint epoch);

		void DeleteClone(Guid agentId, Guid driverVolumeId, uint epoch, IO3EDevice device);

		void DeleteAllClones(Guid agentId);
	}
}
