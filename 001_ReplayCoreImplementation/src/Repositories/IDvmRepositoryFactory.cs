/*
 * Declares the two ways of getting an IDvmRepository for a Guid. Open uses a configuration
 * service; Create also takes a device id byte, a repository specification and a collection of file
 * specifications.
 */
using System;
using System.Collections.Generic;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;

namespace Replay.Core.Implementation.Repositories
{
    public interface IDvmRepositoryFactory
    {
        /// <summary>
        /// Takes only the configuration service and the id, so anything else about an existing
        /// repository has to be reached through them.
        /// </summary>
        IDvmRepository Open(IConfigurationService configurationService, Guid repositoryId);

        /// <summary>
        /// The argument order differs from Open: here the id comes first and the configuration
        /// service second, so the two calls are not interchangeable positionally.
        /// </summary>
        IDvmRepository Create(Guid repositoryId, IConfigurationService configurationService, byte deviceId, RepositorySpecification spec, ICollection<RepositoryFileSpecification> fileSpecifications);
    }
}
