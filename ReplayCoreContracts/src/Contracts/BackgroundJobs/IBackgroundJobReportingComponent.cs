using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Tells which events a job raises at each moment of its life and with what details.
    /// </summary>
    public interface IBackgroundJobReportingComponent
    {
        bool IsEventSupported(BackgroundJobEventType eventType);

        Type SelectEventType(BackgroundJobEventType eventType);

        IEnumerable<EventDetailsInfo> SelectDetailsInfo(BackgroundJobEventType eventType);
    }
}
