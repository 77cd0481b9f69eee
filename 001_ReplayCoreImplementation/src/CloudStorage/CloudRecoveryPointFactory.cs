/*
 * Builds cloud recovery points from transfer records, passing one shared volume image factory to
 * every point and taking each point's repository id from its record.
 */
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Replay.Core.Contracts.CloudStorage;

namespace Replay.Core.Implementation.CloudStorage
{
    public class CloudRecoveryPointFactory : ICloudRecoveryPointFactory
    {
        private readonly ICloudVolumeImageFactory _cloudVolumeImageFactory;

        public CloudRecoveryPointFactory(ICloudVolumeImageFactory cloudVolumeImageFactory)
        {
            _cloudVolumeImageFactory = cloudVolumeImageFactory;
        }

        public ICloudRecoveryPoint Create(RecoveryPointDto recoveryPointDto)
        {
            var cloudRecoveryPoint = new CloudRecoveryPoint(recoveryPointDto, recoveryPointDto.RepositoryId, _cloudVolumeImageFactory);
            return cloudRecoveryPoint;
        }
    }
}
