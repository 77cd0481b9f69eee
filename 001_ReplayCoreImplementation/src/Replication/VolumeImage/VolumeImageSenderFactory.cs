/*
 * Picks the volume image sender for a replication request from the source image's repository type
 * and the remote repository type. Each sender receives only the injected services it needs. The
 * factory keeps no state beyond those services, so Create can be called once for every volume
 * image.
 */
using System;
using System.Globalization;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.Firewall;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class VolumeImageSenderFactory : IVolumeImageSenderFactory
    {
        private readonly IBufferService _bufferService;
        private readonly IReplicatedRecordReaderWriterFactory _readerWriterFactory;
        private readonly IO3EMasterConnectionFactory _masterConnectionFactory;
        private readonly IO3ERemoteConnectionFactory _remoteConnectionFactory;
        private readonly IFirewallManagement _firewallManagement;
        private readonly IO3EDiagnosticsMessageProcessor _diagnosticsMessageProcessor;
        private readonly IMemoryAllocator _memoryAllocator;

        public VolumeImageSenderFactory(IBufferService bufferService, IReplicatedRecordReaderWriterFactory readerWriterFactory, IO3EMasterConnectionFactory masterConnectionFactory, IO3ERemoteConnectionFactory remoteConnectionFactory, IFirewallManagement firewallManagement, IO3EDiagnosticsMessageProcessor diagnosticsMessageProcessor, IMemoryAllocator memoryAllocator)
        {
            _bufferService = bufferService;
            _readerWriterFactory = readerWriterFactory;
            _masterConnectionFactory = masterConnectionFactory;
            _remoteConnectionFactory = remoteConnectionFactory;
            _firewallManagement = firewallManagement;
            _diagnosticsMessageProcessor = diagnosticsMessageProcessor;
            _memoryAllocator = memoryAllocator;
        }

        /// <summary>
        /// An O3E source with an O3E remote gets the direct sender. An O3E source with any other
        /// remote type gets the O3E sender. A Native source gets the Dvm sender whatever the remote
        /// type. Any other source type throws InvalidOperationException naming that type.
        /// </summary>
        public IVolumeImageSender Create(VolumeImageSenderRequest request)
        {
            if (request.VolumeImage.RepositoryInfo.RepositoryType == RepositoryType.O3E)
            {
                if (request.RemoteRepositoryType == RepositoryType.O3E)
                {
                    // A new proxy server configuration is built on each direct-sender call rather
                    // than shared between senders.
                    var cfg = new O3EMasterProxyServerConfiguration();
                    return new VolumeImageSenderDirectO3E(request, cfg, _masterConnectionFactory, _remoteConnectionFactory, _firewallManagement, _memoryAllocator);
                }
                return new VolumeImageSenderO3E(_readerWriterFactory, _bufferService, _diagnosticsMessageProcessor, request);
            }
            if (request.VolumeImage.RepositoryInfo.RepositoryType == RepositoryType.Native)
                return new VolumeImageSenderDvm(_readerWriterFactory, _bufferService, request);

            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Unexpected repository type '{0}'",
                                                              request.VolumeImage.RepositoryInfo.RepositoryType));
        }
    }
}
