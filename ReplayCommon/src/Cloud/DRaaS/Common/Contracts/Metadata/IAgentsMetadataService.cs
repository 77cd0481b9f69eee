using System.IO;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// The agent metadata stored with the recovery points in the cloud.
    /// </summary>
    [ServiceContract]
    public interface IAgentsMetadataService : ICloudService
    {
        /// <summary>
        /// The serialized agent metadata of the entry.
        /// </summary>
        [OperationContract]
        Stream GetAgentMetadataByIdStreamed(MetadataId metadataId);
    }
}
