using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Replay.Logging
{
    /// <summary>
    /// The older way of asking for a logger named after the calling class; the same as
    /// LoggerFactory.Instance.GetCurrentClassLogger().
    /// </summary>
    public static class LoggingManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLoggerForClass()
        {
            var type = new StackFrame(1, false).GetMethod().DeclaringType;
            while (type != null && type.IsNested && type.Name.StartsWith("<", StringComparison.Ordinal))
            {
                type = type.DeclaringType;
            }

            return LoggerFactory.Instance.GetLogger(type == null ? "Default" : type.FullName);
        }
    }
}
