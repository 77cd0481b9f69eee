using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.Rollback;

namespace Replay.Agent.Contracts.HyperV.Rollback
{
    /// <summary>
    /// A rollback of a Hyper-V machine, sent to its host's agent: the rollback with the machine's id.
    /// </summary>
    [DataContract(Name = "hyperVStartRollbackRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVStartRollbackRequest : StartRollbackRequest
    {
        public HyperVStartRollbackRequest()
        {
            ProtectedFiles = new System.Collections.Generic.Dictionary<string, Replay.Common.Contracts.Virtualization.HyperV.VolumeFilesCollection>();
        }

        /// <summary>A copy of the rollback request (its lists are copied, their items shared).</summary>
        public HyperVStartRollbackRequest(StartRollbackRequest source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            ProtectedFiles = new System.Collections.Generic.Dictionary<string, Replay.Common.Contracts.Virtualization.HyperV.VolumeFilesCollection>();

            Domain = source.Domain;
            UserName = source.UserName;
            Password = source.Password;
            ReplayEngineIpv4Address = source.ReplayEngineIpv4Address;
            ReplayEnginePort = source.ReplayEnginePort;
            SecurityProvider = source.SecurityProvider;
            AutomaticallyDetermineReplayEngineAddress = source.AutomaticallyDetermineReplayEngineAddress;
            NetworkTimeout = source.NetworkTimeout;
            FixBootRequest = source.FixBootRequest;
            if (source.Volumes != null)
            {
                Volumes.AddRange(source.Volumes);
            }

            if (source.Disks != null)
            {
                Disks.AddRange(source.Disks);
            }
        }

        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        /// <summary>
        /// The files of each volume (by guid name) whose protection was paused for the rollback and is to be resumed on them.
        /// </summary>
        [DataMember(Name = "protectedFiles")]
        public System.Collections.Generic.Dictionary<string, Replay.Common.Contracts.Virtualization.HyperV.VolumeFilesCollection> ProtectedFiles { get; set; }
    }
}
