using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A backup repository was deleted.
    /// </summary>
    [Event(EventLevel.Information)]
    public class BackupRepositoryDeletedEvent : EventBase<RepositoryEventDetailsInfo>
    {
    }
}
