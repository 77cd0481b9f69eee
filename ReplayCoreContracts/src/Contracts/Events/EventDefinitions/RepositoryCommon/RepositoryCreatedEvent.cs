using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon
{
    /// <summary>
    /// A repository was created or opened.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RepositoryCreatedEvent : EventBase<RepositoryStatusChangedEventDetailsInfo>
    {
    }
}
