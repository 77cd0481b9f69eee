/*
 * Factory that returns a new SyslogSender on every Create call.
 */
using Replay.Common.Sdks.SysLog;

namespace Replay.Core.Implementation.Events.Notificators
{
    public class SyslogSenderFactory : ISyslogSenderFactory
    {
        public ISyslogSender Create()
        {
            var sender = new SyslogSender();
            return sender;
        }
    }
}
