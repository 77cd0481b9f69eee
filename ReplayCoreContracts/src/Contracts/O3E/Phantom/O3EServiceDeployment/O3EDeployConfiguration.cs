using Replay.Common.Contracts.WmiApi.Environment;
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
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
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
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment
{
    /// <summary>
    /// Where and how the storage server is deployed: the machine, the account that deploys it, and the places of the
    /// repository, its journals and its dictionary.
    /// </summary>
    [DataContract]
    [KnownType(typeof(O3EDeployConfigurationWindows))]
    [KnownType(typeof(O3EDeployConfigurationLinux))]
    public abstract class O3EDeployConfiguration
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public uint Port { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>The user name as the target machine knows it (with its domain on Windows).</summary>
        [DataMember]
        public string FullUserName { get; set; }

        [DataMember]
        public O3EServiceDeployMode ServiceDeployMode { get; set; }

        [DataMember]
        public string InstallationDirectory { get; set; }

        [DataMember]
        public string O3EVolumePath { get; set; }

        [DataMember]
        public string JournalVolumePath { get; set; }

        [DataMember]
        public string DictionaryFilePath { get; set; }

        [DataMember]
        public int KeyLength { get; set; }

        /// <summary>Whether a user of the Core's own is to replace the service's login once the service runs.</summary>
        [DataMember]
        public bool ChangeLoginCredentialsRequires { get; set; }

        /// <summary>The storage server user the Core logs in as, instead of the default one, once it is created.</summary>
        [DataMember]
        public string O3EUserName { get; set; }

        /// <summary>Install only what is missing instead of removing the service first.</summary>
        [DataMember]
        public bool InstallOnlyRequired { get; set; }

        /// <summary>
        /// The volumes of the target machine as last read by the deployment checks; null until read, and cleared
        /// when a check fails so the next one reads them again.
        /// </summary>
        [IgnoreDataMember]
        public List<VolumeInfo> Volumes { get; set; }

        /// <summary>The operating system of the target machine.</summary>
        public OSType TargetOperationSystem
        {
            get { return IsLinux() ? OSType.Linux : OSType.Windows; }
        }

        /// <summary>Whether the storage server is to run on Linux.</summary>
        public abstract bool IsLinux();

        /// <summary>
        /// Whether a storage server user and its password are given, so that the Core can log in as that user
        /// instead of the default one.
        /// </summary>
        public bool AreCredentialsValid()
        {
            return !string.IsNullOrWhiteSpace(O3EUserName) && !string.IsNullOrEmpty(Password);
        }
    }
}
