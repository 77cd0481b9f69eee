using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [DataContract]
    public class ScheduledArchiveEventDetailsInfo
    {
    }
}
