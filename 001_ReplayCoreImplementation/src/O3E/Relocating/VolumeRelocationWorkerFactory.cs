/*
 * Builds volume relocation workers. The services given to the constructor are stored, and each
 * CreateRelocationWorker call passes them, together with that call's progress info, configuration,
 * target repository, progress callback and two image lists, to a new VolumesRelocationWorker.
 */
namespace Replay.Core.Implementation.O3E.Relocating
{
    using System;
    using System.Collections.Generic;

    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.O3E;
    using Replay.Core.Contracts.O3E.Relocating;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.ServiceHost.Contracts.Configuration;

    public class VolumeRelocationWorkerFactory : IVolumeRelocationWorkerFactory
    {
        private readonly IBufferService _bufferService;
        private readonly IConfigurationService _configurationService;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Only stores the references; no argument is checked for null here.
        /// </summary>
        public VolumeRelocationWorkerFactory(
            IBufferService bufferService,
            IConfigurationService configurationService,
            IRecoveryPointsStorage recoveryPointsStorage, 
            IVolumeImageFactory volumeImageFactory,
            IEventGenerator eventGenerator)
        {
            _bufferService = bufferService;
            _configurationService = configurationService;
            _recoveryPointsStorage = recoveryPointsStorage;
            _volumeImageFactory = volumeImageFactory;
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Each call returns a new worker. The two lists are handed to it as given, not copied
        /// here.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "No! I will not obey you, you're just a machine!")]
        public IVolumesRelocationWorker CreateRelocationWorker(
            VolumesRelocationProgressInfo volumesRelocationProgressInfo,
            VolumesRelocationConfiguration volumesRelocationConfiguration,
            IO3ERepository targetRepository,
            Action<ulong> progress,
            List<IVolumeImage> volumeImagesToRelocate,
            List<IVolumeImage> relocatedVolumeImages)
        {
            return new VolumesRelocationWorker(volumesRelocationProgressInfo, volumesRelocationConfiguration, _recoveryPointsStorage, _configurationService, _volumeImageFactory, targetRepository, _eventGenerator, _bufferService, progress, volumeImagesToRelocate, relocatedVolumeImages);
        }
    }
}
