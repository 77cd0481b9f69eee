using System;
using System.IO;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.DRaaS.Common.Contracts.Transfer
{
    /// <summary>
    /// The vendor cloud service that receives the recovery points a Core replicates: a transfer is started with the
    /// serialized start request, each volume image is started and finished, and the transfer is finished.
    /// </summary>
    [ServiceContract]
    public interface ITransferService : ICloudService
    {
        /// <summary>
        /// Starts the transfer of a recovery point; the stream holds the serialized start request.
        /// </summary>
        [OperationContract]
        void StartTransferStreamed(Stream request);

        [OperationContract]
        void FinishTransfer(FinishReplicationTransferRequest request);

        /// <summary>
        /// Starts the upload of one volume image and returns the snapshot file names the cloud storage uses for it.
        /// </summary>
        [OperationContract]
        VolumeTransferInfo StartVolumeImageTransfer(Guid coreId, string volumeImageId);

        [OperationContract]
        void FinishVolumeImageTransfer(Guid coreId, string volumeImageId);
    }
}
