using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// The status of an encryption key (replication or universal) changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class EncryptionKeyStatusChangedEvent : EventBase<SecurityEventsDetailsInfo>
    {
    }
}
