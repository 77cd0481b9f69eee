/*
 * Asks for cloud replication of the listed machines by their Guids. Only the constructor starts
 * the list empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Replication.Cloud
{
    [Serializable]
    [DataContract(Name = "forceCloudReplicationRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ForceCloudReplicationRequest
    {
        [DataMember(Name = "agents")]
        public List<Guid> Agents { get; set; }
        
        public ForceCloudReplicationRequest()
        {
            // DataContractSerializer skips constructors, so a deserialized request without agents
            // has a null list.
            Agents = new List<Guid>();
        }
    }
}
