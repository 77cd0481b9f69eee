/*
 * Describes one machine listed in an archive manifest, as a data contract whose member names are
 * the wire names. The KnownType attribute lets the serializer read and write a
 * ReplicatedBackupAgent wherever a BackupAgent is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// A machine whose recovery points an archive holds.
    /// </summary>
    [DataContract(Name = "backupAgent", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(ReplicatedBackupAgent))]
    public class BackupAgent
    {
        /// <summary>
        /// Ids here are strings, unlike the Guid ids of BackupInfo.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "totalWork")]
        public ulong TotalWork { get; set; }

        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "parentClusterId")]
        public string ParentClusterId { get; set; }

        [DataMember(Name = "parentAgentId")]
        public string ParentAgentId { get; set; }
    }
}
