using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "serviceStatusInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ServiceStatusInfo
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "status")]
        public ServiceStatus Status { get; set; }
    }
}
