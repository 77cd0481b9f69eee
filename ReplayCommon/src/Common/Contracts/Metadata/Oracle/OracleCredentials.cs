/*
 * Collects credential sets, one for each Oracle instance, as a list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleCredentials
    {
        public OracleCredentials()
        {
            // Starts empty; deserialization skips this constructor, so a missing element leaves
            // the list null.
            InstancesCredentials = new List<InstanceCredentials>();
        }

        [DataMember(Name = "instancesCredentials")]
        public List<InstanceCredentials> InstancesCredentials { get; set; }
    }
}
