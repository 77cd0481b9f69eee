/*
 * Base data contract for hypervisor credentials; the two KnownType attributes let the serializer
 * read and write the Esxi and HyperV subclasses where this base type is declared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials
{
    [DataContract(Name = "hypervisorAccountInformation", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(EsxiAccountInformation))]
    [KnownType(typeof(HyperVAccountInformation))]
    public class HypervisorAccountInformation
    {
        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
