/*
 * Declares a per-repository optimization plan contract. A plan is a list of volume image
 * index-rebuilding progress entries that can be fetched, counted and cleared per repository, and
 * updated one entry at a time.
 */
#region Namespaces

using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;

#endregion

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    public interface IOptimizationPlanBuilder
    {
        IList<VolumeImageIndexRebuildingProgressInfo> GetPlan(IDvmRepository repository);

        void VolumeImageIndexRebuildingProgressInfoUpdated(VolumeImageIndexRebuildingProgressInfo progressInfo);

        uint GetVolumeImageCountInPlanForRepository(IDvmRepository repository);

        void ClearExistingPlanIfAny(IDvmRepository repository);
    }
}
