/*
 * Summarizes one seed drive: its id, a list of slave Core ids and the seed drive details for each
 * machine on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [DataContract(Name = "seedDriveSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedDriveSummary
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "slaveCoreIds")]
        public List<Guid> SlaveCoreIds { get; set; }

        [DataMember(Name = "agentSeedDrivesInfo")]
        public AgentSeedDrivesInfoCollection AgentSeedDrivesInfo { get; set; }
        
        public SeedDriveSummary()
        {
            // Both lists start empty on a new instance, so code adding to them needs no null
            // check; a deserialized instance can still hold null.
            SlaveCoreIds = new List<Guid>();
            AgentSeedDrivesInfo = new AgentSeedDrivesInfoCollection();
        }
    }
}
