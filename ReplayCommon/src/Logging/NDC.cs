using System;

namespace Replay.Logging
{
    /// <summary>
    /// Nested diagnostic context: what the current flow of work is doing, written with each log entry.
    /// </summary>
    public static class NDC
    {
        public static IDisposable Push(string format, params object[] args)
        {
            return DiagnosticContext.Push(Logger.Format(format, args));
        }

        public static IDisposable PushNameValuePair(string name, object value)
        {
            return DiagnosticContext.Push(name + ": " + value);
        }
    }
}
