using System.IO;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.OnPremiseApps
{
    /// <summary>
    /// Receives the metadata of an on-premise Core and of its agents, as compressed streams.
    /// </summary>
    [ServiceContract]
    public interface IOnPremiseCoreMetadataService : ICloudService
    {
        [OperationContract]
        void SendCoreMetadata(Stream compressedCoreMetadata);

        [OperationContract]
        void SendAgentMetadata(Stream compressedAgentMetadata);
    }
}
