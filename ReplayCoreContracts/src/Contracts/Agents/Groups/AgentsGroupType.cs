using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Agents.Groups
{
    [DataContract]
    public enum AgentsGroupType
    {
        [EnumMember]
        Cloud
    }
}
