/*
 * Tells how to reach another Core: its URI and the credentials to present. Both are null until
 * set.
 */
using System;
using Replay.Common.Contracts.Metadata;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteCoreDescriptor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreDescriptor
    {
        [DataMember(Name = "uri")]
        public Uri Uri { get; set; }


        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }
    }
}
