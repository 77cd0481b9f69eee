using System;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    /// <summary>
    /// The recovery points that a Core has replicated to the vendor cloud.
    /// </summary>
    [ServiceContract]
    public interface IRecoveryPointsService : ICloudService
    {
        [OperationContract]
        RecoveryPointVolumeImagePair GetVolumeImage(Guid coreId, string volumeImageId);

        /// <summary>
        /// The newest volume image of the given volume of the agent that is in the cloud, with its recovery point.
        /// </summary>
        [OperationContract]
        RecoveryPointVolumeImagePair GetLastCloudVolumeImage(Guid coreId, Guid agentId, Guid driverVolumeId);
    }
}
