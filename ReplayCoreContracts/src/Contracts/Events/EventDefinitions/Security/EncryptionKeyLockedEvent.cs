using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// An encryption key was locked.
    /// </summary>
    [Event(EventLevel.Information)]
    public class EncryptionKeyLockedEvent : EventBase<SecurityEventsDetailsInfo>
    {
    }
}
