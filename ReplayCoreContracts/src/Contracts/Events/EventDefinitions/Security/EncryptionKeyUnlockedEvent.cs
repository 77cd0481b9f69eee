using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// An encryption key was unlocked.
    /// </summary>
    [Event(EventLevel.Information)]
    public class EncryptionKeyUnlockedEvent : EventBase<SecurityEventsDetailsInfo>
    {
    }
}
