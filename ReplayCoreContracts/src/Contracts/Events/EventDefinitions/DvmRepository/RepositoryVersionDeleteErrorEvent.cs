using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A file version of a repository could not be deleted.
    /// </summary>
    [Event(EventLevel.Error)]
    public class RepositoryVersionDeleteErrorEvent : EventBase<RepositoryVersionDeleteErrorDetailsInfo>
    {
    }
}
