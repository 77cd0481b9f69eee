/*
 * Hypervisor credentials that add a server address and a port to the inherited user name and
 * password; the port is unsigned and is 0 when unset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials
{
    [DataContract(Name = "hyperVAccountInformation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVAccountInformation : HypervisorAccountInformation
    {
        [DataMember(Name = "hyperVServerAddress")]
        public string HyperVServerAddress { get; set; }

        [DataMember(Name = "port")]
        public uint Port { get; set; }
    }
}
