/*
 * Declares a parameterless factory method that returns an ISyslogSender from the common SysLog SDK
 * namespace.
 */
using Replay.Common.Sdks.SysLog;

namespace Replay.Core.Implementation.Events.Notificators
{
    public interface ISyslogSenderFactory
    {
        ISyslogSender Create();
    }
}
