using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// The optimization of a repository failed.
    /// </summary>
    [Event(EventLevel.Error)]
    public class RepositoryOptimizationFailedEvent : EventBase<RepositoryOptimizationJobEventDetailsInfo>
    {
    }
}
