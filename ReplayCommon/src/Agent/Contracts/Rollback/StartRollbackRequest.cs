using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Rollback;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// Asks an agent to roll back volumes and disks from recovery point images that it reads
    /// from the Core's replay engine at the address and with the account given here.
    /// </summary>
    [DataContract(Name = "startRollbackRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StartRollbackRequest
    {
        public StartRollbackRequest()
        {
            Volumes = new VolumeRollbackSpecificationsCollection();
            Disks = new List<DiskRollbackSpecification>();
        }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>The IPv4 address of the replay engine; 0 when the agent determines it itself.</summary>
        [DataMember(Name = "replayEngineIpv4Address")]
        public uint ReplayEngineIpv4Address { get; set; }

        [DataMember(Name = "replayEnginePort")]
        public uint ReplayEnginePort { get; set; }

        [DataMember(Name = "securityProvider")]
        public string SecurityProvider { get; set; }

        [DataMember(Name = "automaticallyDetermineReplayEngineAddress")]
        public bool AutomaticallyDetermineReplayEngineAddress { get; set; }

        [DataMember(Name = "networkTimeout")]
        public TimeSpan NetworkTimeout { get; set; }

        [DataMember(Name = "volumes")]
        public VolumeRollbackSpecificationsCollection Volumes { get; set; }

        [DataMember(Name = "disks")]
        public List<DiskRollbackSpecification> Disks { get; set; }

        [DataMember(Name = "fixBootRequest")]
        public FixBootRequest FixBootRequest { get; set; }
    }
}
