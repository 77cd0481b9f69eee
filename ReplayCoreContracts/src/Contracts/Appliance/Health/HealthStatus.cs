/*
 * Lists health levels with explicit numbers from 0 to 9. ApplianceHealthStatus takes the highest
 * number as the overall status, so a larger value counts as worse and Unknown (0) never outranks a
 * reported status. Renumbering the members changes that ordering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "healthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum HealthStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        NotDefined = 1,

        [EnumMember]
        OK = 2,

        [EnumMember]
        Healthy = 3,

        [EnumMember]
        Online = 4,

        [EnumMember]
        Warning = 5,

        [EnumMember]
        Erroneous = 6,

        [EnumMember]
        Error = 7,

        [EnumMember]
        AccountConfigurationError = 8,

        [EnumMember]
        Critical = 9
    }
}
