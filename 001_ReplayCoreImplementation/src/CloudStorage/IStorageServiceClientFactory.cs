/*
 * Exposes the storage service address, with separate methods that create a general storage service
 * client and a replication client.
 */
using CDSC = Cloud.DRaaS.Common.StorageService.Client;

namespace Replay.Core.Implementation.CloudStorage
{
    public interface IStorageServiceClientFactory
    {
        string ServiceAddress { get; }
        CDSC.IStorageServiceClient Create();
        CDSC.IStorageServiceReplicationClient CreateReplicationClient();
    }
}
