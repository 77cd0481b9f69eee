/*
 * Hypervisor credentials that add the VcenterHost and VcenterPort members to the inherited user
 * name and password; the port is an int and is 0 when unset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials
{
    [DataContract(Name = "esxiAccountInformation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxiAccountInformation : HypervisorAccountInformation
    {
        [DataMember(Name = "vcenterHost")]
        public string VcenterHost { get; set; }

        [DataMember(Name = "vcenterPort")]
        public int VcenterPort { get; set; }
    }
}
