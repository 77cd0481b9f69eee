/*
 * Describes one Oracle home for the management API: its name, its path and the instances under it,
 * serialized in that order.
 */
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
            // Only objects built with new get this empty list, because the data contract
            // serializer does not run constructors.
            Instances = new OracleInstanceCollection();
        }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "path", Order = 2)]
        public string Path { get; set; }

        [DataMember(Name = "instances", Order = 3)]
        public OracleInstanceCollection Instances { get; set; }
    }
}
