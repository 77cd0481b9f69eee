/*
 * Keeps the configuration of each paired Core in two maps keyed by Core id, one for masters and
 * one for slaves, both created empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteCoresConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoresConfiguration
    {

        [DataMember(Name = "masters")]
        public Dictionary<Guid, RemoteMasterCoreConfiguration> Masters { get; set; }

        [DataMember(Name = "slaves")]
        public Dictionary<Guid, RemoteSlaveCoreConfiguration> Slaves { get; set; }

        public RemoteCoresConfiguration()
        {
            // Dictionary.Add throws on a second entry for the same id, while the indexer
            // overwrites it.
            Masters = new Dictionary<Guid, RemoteMasterCoreConfiguration>();
            Slaves = new Dictionary<Guid, RemoteSlaveCoreConfiguration>();
        }
    }
}
