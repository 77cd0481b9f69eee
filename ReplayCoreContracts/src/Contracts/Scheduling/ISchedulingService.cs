using System;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// Runs configured entries on a calendar; an entry can be added, changed, deleted, paused, resumed or run at once.
    /// </summary>
    public interface ISchedulingService<TEntryConfiguration>
        where TEntryConfiguration : SchedulingConfiguration
    {
        void AddOrUpdateEntry(TEntryConfiguration configuration);

        void DeleteEntry(Guid id);

        void PauseEntry(Guid id);

        void ResumeEntry(Guid id);

        void ForceEntry(Guid id);
    }
}
