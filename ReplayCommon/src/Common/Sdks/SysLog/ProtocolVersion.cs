namespace Replay.Common.Sdks.SysLog
{
    /// <summary>
    /// The syslog message format: the BSD format of RFC 3164 or the format of RFC 5424.
    /// </summary>
    public enum ProtocolVersion
    {
        Rfc3164 = 0,
        Rfc5424 = 1
    }
}
