/*
 * Ties one credential set to an Oracle instance by SID and host name, and can carry the instance
 * object itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "instanceCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceCredentials : BaseCredentials
    {
        [DataMember(Name = "instanceSid")]
        public string InstanceSid { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "instance")]
        public OracleInstance Instance { get; set; }
    }
}
