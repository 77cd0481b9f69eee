using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AgentStatus
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Online,

        [EnumMember]
        Offline,

        [EnumMember]
        Idle,

        [EnumMember]
        Active,

        [EnumMember]
        Error,

        [EnumMember]
        CredentialsError,

        [EnumMember]
        Disabled,

        [EnumMember]
        Disconnected,

        [EnumMember]
        ErrorStatusCode,

        [EnumMember]
        OutOfDate,

        [EnumMember]
        PendingFailover,

        [EnumMember]
        Synchronized,

        [EnumMember]
        Update,

        [EnumMember]
        Updating,
    }
}
