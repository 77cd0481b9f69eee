/*
 * Builds ready-to-use storage service clients, a new stack per call: a communication client
 * identified by the core id, checked for liveness, then wrapped with a data-stream deduplicator
 * and a request/response composer. The plain and replication clients are assembled identically
 * apart from the outermost client type. The service address is resolved from the information
 * provider once, on first use, and reused after that.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Cloud.DRaaS.Common.Contracts.ClientIdentification;
using Cloud.DRaaS.Common.StorageService.Client;
using Cloud.DRaaS.Common.StorageService.Common;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Core.Implementation.Cloud;

namespace Replay.Core.Implementation.CloudStorage
{
    public class StorageServiceClientFactory : IStorageServiceClientFactory
    {
        /// <summary>
        /// Lazy with the default thread-safe mode: the provider is called at most once, and if it
        /// throws, that exception is rethrown on every later access.
        /// </summary>
        private readonly Lazy<string> _serviceAddress;
        private readonly IApplicationIdService _coreIdService;
        private readonly IMemoryAllocator _memoryAllocator;

        public StorageServiceClientFactory(IApplicationIdService coreIdService, IDRaaSInformationProvider informationProvider, IMemoryAllocator memoryAllocator)
        {
            _coreIdService = coreIdService;
            _memoryAllocator = memoryAllocator;
            _serviceAddress = new Lazy<string>(informationProvider.GetDRaaSAddress);
        }

        public string ServiceAddress => _serviceAddress.Value;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Nothing to dispose")]
        public IStorageServiceClient Create()
        {
            // CoreId is read from the id service on every call, not cached by this factory.
            var clientId = new ClientId()
            {
                Id = _coreIdService.CoreId.ToString(),
            };

            var communicationClient = new StorageServiceCommunicationClient(_serviceAddress.Value, clientId);

            // Checked before the deduplicator and composer are built, so an unreachable service
            // fails here with InvalidOperationException rather than on a later request.
            ValidateStorageServiceConnection(communicationClient);

            var deduplicator = new DataStreamDeduplicator(_memoryAllocator, 146u);
            var dataStreamComposer = new RequestResponseStreamComposer(deduplicator, _memoryAllocator);
            var storageServiceClient = new StorageServiceClient(dataStreamComposer, communicationClient, _memoryAllocator, clientId);

            return storageServiceClient;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Nothing to dispose")]
        public IStorageServiceReplicationClient CreateReplicationClient()
        {
            var clientId = new ClientId()
            {
                Id = _coreIdService.CoreId.ToString(),
            };

            var communicationClient = new StorageServiceCommunicationClient(_serviceAddress.Value, clientId);

            ValidateStorageServiceConnection(communicationClient);

            var deduplicator = new DataStreamDeduplicator(_memoryAllocator, 146u);
            var dataStreamComposer = new RequestResponseStreamComposer(deduplicator, _memoryAllocator);
            var storageServiceClient = new StorageServiceReplicationClient(dataStreamComposer, communicationClient, _memoryAllocator, clientId);

            return storageServiceClient;
        }

        /// <summary>
        /// Only liveness as reported by IsConnectionAlive is tested, and the thrown message carries
        /// neither the address nor a cause.
        /// </summary>
        private static void ValidateStorageServiceConnection(IStorageServiceCommunicationClient communicationClient)
        {
            if (!communicationClient.IsConnectionAlive())
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Failed to open connection to storage service");
                throw new InvalidOperationException(message);
            }
        }
    }
}
