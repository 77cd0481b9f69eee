using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleHome", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleHome
    {
        public OracleHome()
        {
            Instances = new OracleInstanceCollection();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "instances")]
        public OracleInstanceCollection Instances { get; set; }
    }
}
