namespace Replay.Core.Implementation.RecoveryPoints
{
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Repositories;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Implementation.GlobalSync;
    using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;

    /// <summary>
    /// Chooses the deleter from the repository type of the images.
    /// </summary>
    public class VolumeImageDeleterFactory : IVolumeImageDeleterFactory
    {
        public IVolumeImageDeleter Create(
            IEnumerable<IVolumeImage> images,
            IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService,
            IRepositoriesProvider repositoriesProvider)
        {
            // The O3E deleter is used only when every image is O3E; a mixed set gets
            // VolumeImageDeleter. All() is true for an empty sequence, so no images also selects
            // the O3E deleter.
            var allO3EImages = images.All(x => x.RepositoryInfo.RepositoryType == RepositoryType.O3E);
            if (allO3EImages)
            {
                return new O3EBasedVolumeImageDeleter(images, volatileVolumeImagesRegistryService, repositoriesProvider);
            }

            return new VolumeImageDeleter(images, volatileVolumeImagesRegistryService);
        }

        public IVolumeImageDeleter Create(
            IEnumerable<IVolumeImage> images,
            IRepositoriesProvider repositoriesProvider)
        {
            var allO3EImages = images.All(x => x.RepositoryInfo.RepositoryType == RepositoryType.O3E);
            if (allO3EImages)
            {
                // This overload has no registry service and passes null in its place.
                return new O3EBasedVolumeImageDeleter(images, null, repositoriesProvider);
            }

            return new VolumeImageDeleter(images, null);
        }
    }
}
