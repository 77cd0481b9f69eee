/*
 * Syslog facility codes; each value is multiplied by 8 and added to a severity to form a message's
 * priority, so the numbers must stay exactly as listed.
 */
namespace Replay.Common.Sdks.SysLog
{
    /// <summary>
    /// Syslog facility codes (RFC 5424, section 6.2.1).
    /// </summary>
    public enum Facility
    {
        KernelMessages = 0,
        UserLevelMessages = 1,
        MailSystem = 2,
        SystemDaemons = 3,
        SecurityOrAuthorization = 4,
        InternalSyslogMessages = 5,
        LinePrinterSubsystem = 6,
        NetworkNewsSubsystem = 7,
        UucpSubsystem = 8,
        ClockDaemon = 9,
        SecurityOrAuthorization2 = 10,
        FtpDaemon = 11,
        NtpSubsystem = 12,
        LogAudit = 13,
        LogAlert = 14,
        ClockDaemon2 = 15,
        /// <summary>
        /// The eight local facilities, 16 through 23, are left by the standard for local use.
        /// </summary>
        Local0 = 16,
        Local1 = 17,
        Local2 = 18,
        Local3 = 19,
        Local4 = 20,
        Local5 = 21,
        Local6 = 22,
        Local7 = 23
    }
}
