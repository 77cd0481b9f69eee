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
        public List<RemoteMasterCoreConfiguration> Masters { get; set; }

        [DataMember(Name = "slaves")]
        public List<RemoteSlaveCoreConfiguration> Slaves { get; set; }
    }
}
