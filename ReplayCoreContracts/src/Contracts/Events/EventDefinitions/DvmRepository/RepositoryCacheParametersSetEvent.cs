using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// The file system cache settings of a repository were changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RepositoryCacheParametersSetEvent : EventBase<EventDetailsInfo>
    {
    }
}
