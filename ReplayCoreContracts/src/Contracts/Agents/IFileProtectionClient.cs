/*
 * Declares the calls made to a machine to protect single files and to pause or resume protection
 * of volume files, using the request and result types of the agent's Hyper-V protection contracts.
 * Two calls take a file path and return a FileIdInfo. One call removes protection from virtual
 * machine volumes through a request object. Two calls take a VolumeFilesCollection, and because
 * pause and resume share that collection type, the set that was paused can be handed unchanged to
 * resume.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Core.Contracts.Agents
{
    public interface IFileProtectionClient
    {
        /// <summary>
        /// Takes a path and returns a FileIdInfo, as UpdateProtectedFile does; that result is the
        /// only value this interface hands back for a file.
        /// </summary>
        Replay.Agent.Contracts.HyperV.Protection.FileIdInfo ProtectFile(string path);

        Replay.Agent.Contracts.HyperV.Protection.FileIdInfo UpdateProtectedFile(string path);

        void UnprotectVirtualMachineVolumes(Replay.Agent.Contracts.HyperV.Protection.VolumesUnprotectRequest request);

        void PauseProtection(VolumeFilesCollection volumeFiles);

        void ResumeProtection(VolumeFilesCollection volumeFiles);
    }
}
