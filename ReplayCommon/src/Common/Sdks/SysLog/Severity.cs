namespace Replay.Common.Sdks.SysLog
{
    /// <summary>
    /// Syslog severity codes (RFC 5424, section 6.2.1).
    /// </summary>
    public enum Severity
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Informational = 6,
        Debug = 7
    }
}
