using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// A serializable list of Oracle instance credentials. The copying constructor rejects a null
    /// sequence, as List does.
    /// </summary>
    [CollectionDataContract(Name = "oracleInstanceMetadataCredentialsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstanceMetadataCredentialsCollection : List<OracleInstanceMetadataCredentials>
    {
        public OracleInstanceMetadataCredentialsCollection() { }

        public OracleInstanceMetadataCredentialsCollection(IEnumerable<OracleInstanceMetadataCredentials> collection) : base(collection) { }
    }
}
