namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// Runs the persist job on its schedules.
    /// </summary>
    public interface IScheduledPersistCoreStateService
    {
        void Initialize();
    }
}
