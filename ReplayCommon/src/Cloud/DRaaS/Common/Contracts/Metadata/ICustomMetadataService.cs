using System.IO;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// The custom metadata of the volumes stored in the cloud.
    /// </summary>
    [ServiceContract]
    public interface ICustomMetadataService : ICloudService
    {
        /// <summary>
        /// Stores custom metadata sent as a composed stream.
        /// </summary>
        [OperationContract]
        void CreateCustomMetadata(Stream customMetadata);

        [OperationContract]
        VolumeCustomMetadata GetCustomMetadataById(MetadataId metadataId);
    }
}
