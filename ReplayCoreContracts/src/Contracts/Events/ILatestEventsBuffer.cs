using Replay.Core.Contracts.StatusSummary;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// Hands out the events added since the last call, once.
    /// </summary>
    public interface ILatestEventsBuffer
    {
        EventSummariesCollection PopLatestEvents();
    }
}
