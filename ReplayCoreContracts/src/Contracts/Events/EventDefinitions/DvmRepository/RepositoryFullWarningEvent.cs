using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A repository is almost full.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class RepositoryFullWarningEvent : EventBase<RepositoryFreeSpaceEventDetailsInfo>
    {
    }
}
