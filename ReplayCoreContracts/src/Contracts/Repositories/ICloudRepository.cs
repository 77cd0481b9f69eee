using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The repository that stands for the vendor cloud: volume images are built into it by the cloud transfer.
    /// </summary>
    public interface ICloudRepository : IRepository
    {
        IImplementationDependentCloudVolumeSnapshotBuilder CreateCloudVolumeSnapshotBuilder(CloudVolumeImageBuilderParameters builderParameters);
    }
}
