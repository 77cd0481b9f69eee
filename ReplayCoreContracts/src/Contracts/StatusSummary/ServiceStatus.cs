using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "serviceStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ServiceStatus
    {
        [EnumMember]
        Ok,

        [EnumMember]
        Warning,

        [EnumMember]
        Error,
    }
}
