using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A backup repository was unmounted.
    /// </summary>
    [Event(EventLevel.Information)]
    public class BackupRepositoryUnmountEvent : EventBase<RepositoryEventDetailsInfo>
    {
    }
}
