/*
 * Creates a deleter for a set of volume images with a repositories provider; one overload also
 * takes a registry of volatile volume images and the other does not.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.GlobalSync;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public interface IVolumeImageDeleterFactory
    {
        IVolumeImageDeleter Create(IEnumerable<IVolumeImage> images, IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService, IRepositoriesProvider repositoriesProvider);
        IVolumeImageDeleter Create(IEnumerable<IVolumeImage> images, IRepositoriesProvider repositoriesProvider);
    }
}
