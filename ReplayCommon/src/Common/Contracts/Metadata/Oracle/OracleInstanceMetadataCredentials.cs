/*
 * Pairs an Oracle instance and its home name with the credentials used to read its metadata; no
 * member sets Order, so the serializer places them alphabetically.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleInstanceMetadataCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstanceMetadataCredentials
    {
        [DataMember(Name = "instance")]
        public OracleInstance Instance { get; set; }

        [DataMember(Name = "oracleHomeName")]
        public string OracleHomeName { get; set; }

        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }
    }
}
