using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// The passphrase of an encryption key was changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class EncryptionKeyPassphraseSetEvent : EventBase<SecurityEventsDetailsInfo>
    {
    }
}
