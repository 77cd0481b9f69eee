using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual
{
    [DataContract(Name = "virtualApplianceServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceServiceConfiguration
    {
    }
}
