namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// The state of a Windows service, as Win32_Service reports it.
    /// </summary>
    public enum State
    {
        Unknown = 0,
        Stopped,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused,
        Undefined,
    }
}
