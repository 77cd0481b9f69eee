/*
 * Manages the whole set of servers. It validates host restrictions, creates and deletes servers,
 * finds them by host name, handles saved and changed credentials, reads connection info from a
 * configuration backup, and queries the plugin version, non-empty storage groups and devices. It
 * raises the same pair of initialization events as IDeferredInitializationService without
 * inheriting that interface, and InitializeOnCoreStarting returns a bool as well.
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
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.ServerManagement
{
    /// <summary>
    /// The registered servers are reached through Servers, a read-only provider, while adding and
    /// removing go through CreateServer and DeleteServer.
    /// </summary>
    public interface IO3EServerService
    {
        event EventHandler ServiceInitializationSucceeded;
        event ErrorEventHandler ServiceInitializationFailed;
        IO3EServerProvider Servers { get; }
        /// <summary>
        /// Both validation methods take a host name and return void, so a failed check can only be
        /// signalled by throwing.
        /// </summary>
        void ValidateServerRestrictions(string serverHostName);
        void ValidateRepositoryRestrictions(string serverHostName);
        /// <summary>
        /// This overload has no validateRestrictions flag. The two-argument overload below takes
        /// the flag explicitly.
        /// </summary>
        void CreateServer(O3EServerConfiguration configuration);
        void DeleteServer(Guid serverId);
        /// <summary>
        /// Looks servers up by host name rather than by the Guid key used in Servers.
        /// </summary>
        IO3EServer FindServerByHostName(string hostName);
        /// <summary>
        /// Reads configurations from a ConfigurationBackupLocation and does not take the live
        /// server set.
        /// </summary>
        O3EServerConfigurationCollection ReadServerConnectionInfosFromBackupLocation(ConfigurationBackupLocation configurationBackupLocation);
        bool CheckIfServerHasSavedCredentials(string host);
        void ChangeServerO3ECredentials(O3ECredentials credentials);
        /// <summary>
        /// Reports its outcome both as a bool return and through the two initialization events.
        /// </summary>
        bool InitializeOnCoreStarting();
        O3EPluginVersionInfo GetPluginVersion();
        /// <summary>
        /// Takes a full server configuration, so these queries can run for a server that is not yet
        /// in Servers.
        /// </summary>
        O3ENameCollection GetNonemptyStorageGroups(O3EServerConfiguration serverConfiguration);
        /// <summary>
        /// The storageGroup argument is a name, such as one returned by GetNonemptyStorageGroups
        /// for the same configuration.
        /// </summary>
        O3ENameCollection GetDevices(O3EServerConfiguration serverConfiguration, string storageGroup);
        /// <summary>
        /// Maps credentials passed by the caller to the credentials actually used. The rule it
        /// applies is left to the implementation.
        /// </summary>
        O3ECredentials GetCredentialsToUse(O3ECredentials passedCredentials);

        /// <summary>
        /// Passing validateRestrictions lets a caller skip the restriction checks.
        /// </summary>
        void CreateServer(O3EServerConfiguration configuration, bool validateRestrictions);
    }
}
