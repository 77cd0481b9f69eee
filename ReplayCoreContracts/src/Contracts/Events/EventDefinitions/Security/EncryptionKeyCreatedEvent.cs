using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// An encryption key was created or imported.
    /// </summary>
    [Event(EventLevel.Information)]
    public class EncryptionKeyCreatedEvent : EventBase<SecurityEventsDetailsInfo>
    {
    }
}
