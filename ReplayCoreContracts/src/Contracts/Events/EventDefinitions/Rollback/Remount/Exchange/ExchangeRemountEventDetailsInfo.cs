using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [DataContract]
    public class ExchangeRemountEventDetailsInfo
    {
    }
}
