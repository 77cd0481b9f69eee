using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Network
{
    [DataContract(Name = "networkAdapter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetworkAdapter
    {
    }
}
