/*
 * Builds O3ERepository instances by combining dependencies injected once at construction with the
 * configuration, configuration service, metadata caching factory and server passed to each call.
 * The core id is read from the application id service on every Create call rather than stored, and
 * the factory keeps no other state.
 */
using System;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public class O3ERepositoryFactory : IO3ERepositoryFactory
    {
        public O3ERepositoryFactory(IApplicationIdService applicationIdService, 
            IO3EVolumeSnapshotRegistryFactory volumeSnapshotRegistryFactory,
            IO3EVolumeSnapshotBuilderFactory volumeSnapshotBuilderFactory,
            IEventGenerator eventGenerator)
        {
            _applicationIdService = applicationIdService;
            _volumeSnapshotRegistryFactory = volumeSnapshotRegistryFactory;
            _eventGenerator = eventGenerator;
            _volumeSnapshotBuilderFactory = volumeSnapshotBuilderFactory;
        }

#pragma warning disable 168
        /// <summary>
        /// Each call builds a new repository and keeps no reference to it. The constructor takes
        /// its arguments in a different order from this method, with configurationService placed
        /// after the caching factory, so check the order when changing either signature.
        /// </summary>
        public IO3ERepository Create(O3ERepositoryConfiguration configuration,
#pragma warning restore 168
            IConfigurationService configurationService,
            IO3EMetadataCachingServiceFactory metadataCachingServiceFactory,
            IO3EServer server)
        {
            var result = new O3ERepository(configuration, _applicationIdService.CoreId, _volumeSnapshotRegistryFactory,
                metadataCachingServiceFactory,
                configurationService, _eventGenerator, _volumeSnapshotBuilderFactory, server);
            return result;
        }

        /// <summary>
        /// Supplies the core id, which is read anew on each Create.
        /// </summary>
        private readonly Common.Contracts.ApplicationId.IApplicationIdService _applicationIdService;

        private readonly IO3EVolumeSnapshotRegistryFactory _volumeSnapshotRegistryFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;
    }
}
