using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// The optimization of a repository finished.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RepositoryOptimizationSucceededEvent : EventBase<RepositoryOptimizationJobEventDetailsInfo>
    {
    }
}
