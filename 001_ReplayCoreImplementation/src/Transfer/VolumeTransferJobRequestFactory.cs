/*
 * Chooses which kind of volume transfer job request to create for a transfer group item, based on
 * its transfer configuration and repository type.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.CloudStorage;

namespace Replay.Core.Implementation.Transfer
{
    public class VolumeTransferJobRequestFactory : IVolumeTransferJobRequestFactory
    {
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IStorageServiceClientFactory _storageServiceClientFactory;

        public VolumeTransferJobRequestFactory(IStorageServiceClientFactory storageServiceClientFactory)
        {
            _storageServiceClientFactory = storageServiceClientFactory;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VolumeTransferJobRequestDirectToCloud",
            Justification = "Expected")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VolumeTransferJobRequestDirectToTarget",
            Justification = "This is class name")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VolumeTransferJobRequest", Justification = "This is class name")]
        public VolumeTransferJobRequest Create(TransferGroupItem transferGroupItem)
        {
            // Cloud takes precedence. It is chosen only when cloud transfer is enabled and the
            // repository implements ICloudRepository, with Host set from the storage service
            // factory's address. With a non-cloud repository the flag is ignored and the checks
            // below apply.
            if (transferGroupItem.Parameters.TransferConfiguration.EnableCloudTransfer && transferGroupItem.Parameters.Repository is ICloudRepository)
            {
                var request = new CloudVolumeTransferJobRequest
                {
                    Host = _storageServiceClientFactory.ServiceAddress
                };

                return request;
            }

            // Direct-to-target is checked next. These requests are created empty, and a plain
            // VolumeTransferJobRequest is the fallback when neither option applies.
            if (transferGroupItem.Parameters.TransferConfiguration.EnableDirectToTargetTransfer)
            {
                _logger.Debug("Creating volume transfer job with request VolumeTransferJobRequestDirectToTarget for agent '{0}'",
                    transferGroupItem.Parameters.Agent.DisplayName);
                var request = new VolumeTransferJobRequestDirectToTarget();

                return request;
            }

            _logger.Debug("Creating volume transfer job with request VolumeTransferJobRequest for agent '{0}'",
                transferGroupItem.Parameters.Agent.DisplayName);
            return new VolumeTransferJobRequest();
        }
    }
}
