/*
 * The two commands an Exchange server command request can carry: start or stop the services.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Exchange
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
