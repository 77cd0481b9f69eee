using System.IO;

using Cloud.Common.Communication.Wcf;

using Replay.Core.Contracts.Replication.Cloud;

namespace Replay.Core.Implementation.Transfer.Cloud
{
    /// <summary>
    /// Puts the requests of a cloud transfer into the streamed form the cloud transfer service takes.
    /// </summary>
    public static class CloudTransferHelper
    {
        /// <summary>
        /// The request in the binary data contract form, in a stream positioned at its start; the caller disposes it.
        /// </summary>
        public static Stream SerializeTransferRequest(StartReplicationTransferRequest request)
        {
            return new MemoryStream(BinarySerializer.Serialize(request), false);
        }
    }
}
