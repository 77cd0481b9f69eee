/*
 * Declares queries for one agent's volume images and recovery points, filtered by a UTC time
 * window, a caller-supplied predicate, a cutoff date, seed-drive origin or replication state.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Rollup
{
	public interface IRollupHelper
	{
		IEnumerable<IVolumeImage> GetAllVolumeImages(Guid agentId, DateTime utcLowerBound, DateTime utcUpperBound);

		/// <summary>
		/// Use this overload when a time window is not enough; the selector decides per image.
		/// </summary>
		IEnumerable<IVolumeImage> GetAllVolumeImages(Guid agentId, Func<IVolumeImage, bool> selector);

		IEnumerable<IRecoveryPoint> GetRecoveryPointsNewerThan(Guid agentId, DateTime thanDate);

		IEnumerable<IRecoveryPoint> GetSeedDriveRecoveryPoints(Guid agentId, DateTime utcLowerBound, DateTime utcUpperBound);

		IEnumerable<IRecoveryPoint> GetNotReplicatedRecoveryPoints(Guid agentId, DateTime utcUpperBound);
	}
}
