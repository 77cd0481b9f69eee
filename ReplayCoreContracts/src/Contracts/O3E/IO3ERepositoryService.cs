/*
 * Declares the Core-wide service over O3E repositories, extending IRepositoryService. Open
 * repositories are held in Repositories keyed by Guid, while GetRepositoryConfigurations keys
 * configurations by string. Most members address a repository by its Guid or pass an
 * IO3ERepository. Several take O3ECredentials instead, so they reach a repository through its
 * connection details rather than an id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E
{
    public interface IO3ERepositoryService : IRepositoryService
    {
        // The O3E repositories of the Core: creating, opening, deleting and keeping them, and the Core's security in them.
        IDictionary<Guid, IO3ERepository> Repositories { get; }
        IDictionary<string, O3ERepositoryConfiguration> GetRepositoryConfigurations();
        IO3ERepository CreateRepository(O3ERepositoryConfiguration configuration, O3EServerConfiguration serverConfiguration);
        /// <summary>
        /// Unlike CreateRepository, this returns a Guid and not an IO3ERepository, so a caller that
        /// needs the object must look it up, for example in Repositories.
        /// </summary>
        Guid OpenExistingRepository(Guid coreIdToReplace, Guid repositoryId, O3ERepositorySpecification configuration, O3ESecurityConfiguration securityConfiguration, O3EServerConfiguration serverConfiguration, bool forciblyTakeOwnership);
        /// <summary>
        /// The two bool flags are independent, so a caller can ask for content deletion, container
        /// deletion, both or neither.
        /// </summary>
        void Delete(Guid id, bool deleteRepositoryContent, bool deleteContainers);
        void SetConfiguration(Guid id, O3ERepositorySpecification configuration, O3ESecurityConfiguration securityConfiguration);
        void Mount(Guid id);
        void Unmount(Guid id);
        /// <summary>
        /// It returns a Task, so the caller can await or observe the maintenance work rather than
        /// block on it.
        /// </summary>
        Task StartMaintainingRepositories();
        void CheckAvailability(Guid repositoryId);
        /// <summary>
        /// When a call is made through this interface, ignoreErrors defaults to false from here,
        /// whatever default an implementing class declares.
        /// </summary>
        bool TestConnection(O3ECredentials repositoryCredentials, bool ignoreErrors = false);
        IEnumerable<O3ERepositoryConfiguration> ReadRepositoryConfigurationsFromBackupLocation(ConfigurationBackupLocation configurationBackupLocation);
        O3ERepositoryStoredCoreInfoCollection GetStoredCoresInRepository(O3ECredentials credentials);
        /// <summary>
        /// Despite its singular name, it returns the same collection type as the two
        /// GetStoredCoresInRepository overloads and adds a repositoryId.
        /// </summary>
        O3ERepositoryStoredCoreInfoCollection GetStoredCoreInRepository(O3ECredentials credentials, O3ERepositoryId repositoryId);
        O3ERepositoryStoredCoreInfoCollection GetStoredCoresInRepository(IO3ERepository repository);
        /// <summary>
        /// This overload takes the security settings and the updateAgents flag from the caller,
        /// while the overload below takes only the repository id.
        /// </summary>
        void WriteCoreSecurityInfo(Guid id, O3ESecurityConfiguration securityConfiguration, bool updateAgents);
        void WriteCoreSecurityInfo(Guid id);
        void WriteGroupKeyToRepository(IO3ERepository repository, string newGroupKey);
        void UpdateAgentsRepositoryConfiguration(IO3ERepository repository);
        /// <summary>
        /// Because of params, a call that lists no error codes passes an empty array, not null.
        /// </summary>
        void WaitUntilServiceAvailable(O3ECredentials credentials, params ErrorCode[] allowedErrors);
        bool IsSecurityKeyPassphraseValid(Guid repositoryId, string passphrase);
    }
}
