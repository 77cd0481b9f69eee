using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// An event whose details are of the given type; the type argument tells the details type of the event.
    /// </summary>
    public abstract class EventBase<TEventDetailsInfo> : EventBase
        where TEventDetailsInfo : EventDetailsInfo
    {
        public TEventDetailsInfo Details
        {
            get { return DetailsInfo as TEventDetailsInfo; }
        }
    }
}
