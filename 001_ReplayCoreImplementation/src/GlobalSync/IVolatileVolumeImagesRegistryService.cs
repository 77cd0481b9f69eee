using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.GlobalSync
{
    /// <summary>
    /// Declares interface of the service with register/exclude methods for the volatile volume images registry.
    /// Registry is needed to avoid race conditions of edge retention enforcement and machine sync.
    /// </summary>
    public interface IVolatileVolumeImagesRegistryService : IService
    {
        #region methods

        /// <summary>
        /// Enters the registration scope after entering the whole dropping session not to be interrupted on dropping of particular volume images.
        /// </summary>
        /// <returns>Dropping session scope.</returns>
        IDisposable EnterRegistrationScope();

        /// <summary>
        /// Registers the specified volume images as volatile temporarily.
        /// </summary>
        /// <param name="volumeImages">Volume images which should be registered.</param>
        /// <returns>Scope of the registration of the specified volume images as volatile.</returns>
        IDisposable Register(IEnumerable<IVolumeImage> volumeImages);

        /// <summary>
        /// Registers the specified recovery points as volatile temporarily.
        /// </summary>
        /// <param name="recoveryPoints">Recovery points which should be registered.</param>
        /// <returns>Scope of the registration of the specified recovery points as volatile.</returns>
        IDisposable Register(IEnumerable<IRecoveryPoint> recoveryPoints);

        /// <summary>Excludes volume images registered as volatile and options the other ones which are not.</summary>
        /// <param name="volumeImages">All the volume images to exclude those already registered as volatile.</param>
        /// <returns>Volume images registered as volatile excluded from input ones.</returns>
        IEnumerable<IVolumeImage> ExcludeRegistered(IEnumerable<IVolumeImage> volumeImages);

        /// <summary>Excludes recovery points registered as volatile and options the other ones which are not.</summary>
        /// <param name="recoveryPoints">All the recovery points to exclude those already registered as volatile.</param>
        /// <returns>Recovery points registered as volatile excluded from input ones.</returns>
        IEnumerable<IRecoveryPoint> ExcludeRegistered(IEnumerable<IRecoveryPoint> recoveryPoints);

        /// <summary>Excludes volume IDs of volume images registered as volatile and options the other ones which are not.</summary>
        /// <param name="volumeImageIds">All the volume image IDs to exclude those of ones already registered as volatile.</param>
        /// <returns>Volume image IDs registered as volatile excluded from input ones.</returns>
        IEnumerable<string> ExcludeRegisteredVolumes(IEnumerable<string> volumeImageIds);

        #endregion
    }
}
