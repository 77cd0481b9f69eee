using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Foglight
{
    [DataContract(Name = "foglightConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FoglightConfiguration
    {
    }
}
