using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// The form of <see cref="IEventGenerator"/> that takes an event already built with its details (the export job
    /// reports a failed cancelling that way).
    /// </summary>
    public static class ExportEventGeneratorExtensions
    {
        public static void GenerateEvent(this IEventGenerator eventGenerator, EventBase eventToGenerate)
        {
            if (eventToGenerate == null)
            {
                throw new ArgumentNullException("eventToGenerate");
            }

            eventGenerator.GenerateEvent(eventToGenerate.GetType(), eventToGenerate.DetailsInfo);
        }
    }
}
