/*
 * Builds CloudVolumeImage objects from recovery point data returned by cloud services, giving each
 * image its own CloudRepository and VolumeImageRepositoryMonitor. Three dependencies are not
 * passed to the constructor. Instead, the dependency injector sets them on properties the first
 * time Create runs, with a lock so that only one thread does it. Each image gets a delegate that
 * runs when its previous image is first needed. The delegate fetches that image's record from the
 * recovery points service and calls Create again, so a chain is built one link at a time, on
 * demand.
 */
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Metadata;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using IRecoveryPointsService = Cloud.DRaaS.Common.Contracts.RecoveryPoints.IRecoveryPointsService;
using Cloud.DRaaS.Common.Contracts.StorageServiceClientFactory;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage;
using Replay.Core.Implementation.Repositories;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

namespace Replay.Core.Implementation.CloudStorage
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Why so?")]
    public class CloudVolumeImageFactory : ICloudVolumeImageFactory
    {
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IStorageServiceClientFactory _storageServiceClientFactory;
        private readonly ICloudChannelFactory<IAgentsMetadataService> _cloudChannelAgentsMetadataServiceFactory;
        private readonly ICloudChannelFactory<ICustomMetadataService> _customMetadataServiceFactory;
        private readonly ICloudChannelFactory<ITransferService> _transferServiceChannelFactory;
        private readonly ICloudChannelFactory<IRecoveryPointsService> _recoveryPointsServiceChannelFactory;
        private readonly IDependencyInjector _dependencyInjector;

        /// <summary>
        /// Volatile so that a thread reading true outside the lock also sees the property values
        /// written before the flag was set.
        /// </summary>
        private volatile bool _initialized;
        private readonly object _initializationLock = new object();

        public CloudVolumeImageFactory(IWhiteLabelingService whiteLabelingService, 
                                    IStorageServiceClientFactory storageServiceClientFactory, 
                                    ICloudChannelFactory<IAgentsMetadataService> cloudChannelAgentsMetadataServiceFactory,
                                    ICloudChannelFactory<ICustomMetadataService> customMetadataServiceFactory,
                                    ICloudChannelFactory<ITransferService> transferServiceChannelFactory,
                                    ICloudChannelFactory<IRecoveryPointsService> recoveryPointsServiceChannelFactory,
                                    IDependencyInjector dependencyInjector)
        {
            _whiteLabelingService = whiteLabelingService;
            _storageServiceClientFactory = storageServiceClientFactory;
            _cloudChannelAgentsMetadataServiceFactory = cloudChannelAgentsMetadataServiceFactory;
            _customMetadataServiceFactory = customMetadataServiceFactory;
            _transferServiceChannelFactory = transferServiceChannelFactory;
            _recoveryPointsServiceChannelFactory = recoveryPointsServiceChannelFactory;
            _dependencyInjector = dependencyInjector;
        }

        /// <summary>
        /// These three properties are read in Create only after InitializeExternalDependencies has
        /// run.
        /// </summary>
        [ExternalDependency]
        public IRecoveryPointsStorage RecoveryPointsStorage { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        [ExternalDependency]
        public IApplicationIdService ApplicationIdService { get; set; }
        
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No reasons to do that")]
        public ICloudVolumeImage Create(Guid coreId, Guid agentId, ICloudRecoveryPoint cloudRecoveryPoint, VolumeImageDto volumeImageDto)
        {
            InitializeExternalDependencies();

            // The delegate captures coreId and agentId, so every previous image in the chain is
            // created for the same core and agent as this one.
            Func<string, ICloudVolumeImage> previousImageResolveFunction = x =>
            {
                // A null id ends the chain, and the image then has no previous image.
                if (x == null)
                    return null;

                // A new channel is created on each resolution; because CloudVolumeImage wraps this
                // delegate in Lazy, that happens at most once per image.
                IRecoveryPointsService recoveryPointsService = _recoveryPointsServiceChannelFactory.CreateChannel();
                var result = recoveryPointsService.GetVolumeImage(coreId, x);
                // A missing result, or one without a recovery point or volume image, is treated
                // like the end of the chain rather than as an error.
                if (result == null || result.RecoveryPoint == null || result.VolumeImage == null)
                    return null;

                // The factory passes itself to the new recovery point.
                var recoveryPoint = new CloudRecoveryPoint(result.RecoveryPoint, result.RecoveryPoint.RepositoryId, this);
                return Create(coreId, agentId, recoveryPoint, result.VolumeImage);
            };

            // The repository id comes from the recovery point, while the core id given to the
            // repository comes from ApplicationIdService rather than from the coreId argument.
            var repo = new CloudRepository(cloudRecoveryPoint.RepositoryId, RecoveryPointsStorage, EncryptionKeyService, _transferServiceChannelFactory, ApplicationIdService.CoreId);

            var repoHealth = new VolumeImageRepositoryMonitor();
            var volumeImage = new CloudVolumeImage(agentId, cloudRecoveryPoint, volumeImageDto, _storageServiceClientFactory, 
                _cloudChannelAgentsMetadataServiceFactory, _customMetadataServiceFactory,
                _whiteLabelingService, repo, repoHealth, previousImageResolveFunction);
            // The monitor and the image need each other, so the monitor is created empty, handed
            // to the image constructor, and initialized only once both the image and the
            // repository exist.
            repoHealth.Initialize(volumeImage, repo);

            return volumeImage;
        }

        private void InitializeExternalDependencies()
        {
            // The lock is taken only until initialization has succeeded once; if InitializeObject
            // throws, the flag stays false and the next Create tries again.
            if( ! _initialized )
            {
                // only one thread should try to initialize
                lock(_initializationLock)
                {
                    // we don't worry if another thread has already initialized
                    if( ! _initialized )
                    {
                        // Create reads RecoveryPointsStorage, EncryptionKeyService and
                        // ApplicationIdService straight after this call, so it must run first.
                        _dependencyInjector.InitializeObject( this );
                        _initialized = true;
                    }
                }
            }
        }
    }
}
