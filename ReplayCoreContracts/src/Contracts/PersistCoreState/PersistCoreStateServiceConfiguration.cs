using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PersistCoreState
{
    [DataContract(Name = "persistCoreStateServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PersistCoreStateServiceConfiguration
    {
    }
}
