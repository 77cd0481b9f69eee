/*
 * Data contract with one member, a host string; its wire name "host" must stay fixed for existing
 * peers to read it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "cloudConnectionParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudConnectionParameters
    {
        [DataMember(Name = "host")]
        public string Host { get; set; }
    }
}
