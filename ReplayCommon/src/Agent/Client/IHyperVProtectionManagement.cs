/*
 * Declares the virtual machine protection calls that UnreachableAgentClient exposes through
 * HyperVProtectionManagement. Requests go in as strings, as object, or as a
 * VolumesProtectionRequest. Results come back as FileIdInfo, a ProtectedVolumesCollection or a
 * shutdown response. These types come from Replay.Agent.Contracts.HyperV namespaces and are
 * written in full, because none of those namespaces is imported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Agent.Contracts.Transfer;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;

namespace Replay.Agent.Client
{
    public interface IHyperVProtectionManagement
    {
        /// <summary>
        /// Pause, resume and unprotect each take an object, so any argument compiles.
        /// ProtectVirtualMachineVolumes is the only volume call here with a typed request.
        /// </summary>
        void PauseVolumesFilesProtection(object arg0);
        void ResumeVolumesFilesProtection(object arg0);
        void UnprotectVirtualMachineVolumes(object arg0);
        /// <summary>
        /// ProtectFile and UpdateProtectedFile have the same shape: one string in, a FileIdInfo
        /// back.
        /// </summary>
        Replay.Agent.Contracts.HyperV.Protection.FileIdInfo ProtectFile(string arg0);
        Replay.Agent.Contracts.HyperV.Protection.FileIdInfo UpdateProtectedFile(string arg0);
        void PowerOnVirtualMachine(string arg0);
        Replay.Agent.Contracts.HyperV.Protection.ProtectedVolumesCollection ProtectVirtualMachineVolumes(Replay.Agent.Contracts.HyperV.Protection.VolumesProtectionRequest arg0);
        Replay.Agent.Contracts.HyperV.Rollback.HyperVVirtualMachineShutdownResponse ShutdownVirtualMachine(string arg0);
    }
}
