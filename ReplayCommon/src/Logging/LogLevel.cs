namespace Replay.Logging
{
    /// <summary>
    /// The severity of a log entry, lowest first.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5,
        Critical = 6
    }
}
