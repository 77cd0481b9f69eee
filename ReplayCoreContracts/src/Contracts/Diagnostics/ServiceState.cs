namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// Whether the core service runs or is being restarted or stopped.
    /// </summary>
    public enum ServiceState
    {
        Running = 0,
        Restarting = 1,
        Stopping = 2
    }
}
