using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A file of a repository could not be deleted.
    /// </summary>
    [Event(EventLevel.Error)]
    public class RepositoryFileDeleteErrorEvent : EventBase<RepositoryFileDeleteErrorDetailsInfo>
    {
    }
}
