using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// An object of a repository's file system is damaged.
    /// </summary>
    [Event(EventLevel.Error)]
    public class RepositoryIntegrityErrorEvent : EventBase<RepositoryIntegrityErrorEventDetailsInfo>
    {
    }
}
