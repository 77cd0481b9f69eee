using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [DataContract(Name = "exchangeServerCommandName", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ExchangeServerCommandName
    {
        [EnumMember]
        StartServices,

        [EnumMember]
        StopServices
    }
}
