using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// The optimization of a repository was canceled.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class RepositoryOptimizationCanceledEvent : EventBase<RepositoryOptimizationJobEventDetailsInfo>
    {
    }
}
