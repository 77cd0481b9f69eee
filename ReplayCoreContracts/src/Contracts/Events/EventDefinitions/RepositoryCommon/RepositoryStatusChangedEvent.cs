using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon
{
    /// <summary>
    /// The status of a repository changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RepositoryStatusChangedEvent : EventBase<RepositoryStatusChangedEventDetailsInfo>
    {
    }
}
