using System;

namespace Replay.Logging
{
    /// <summary>
    /// Nested diagnostic logical context: like <see cref="NDC"/>, it follows the flow of work across awaits.
    /// </summary>
    public static class NDLC
    {
        public static IDisposable Push(string message)
        {
            return DiagnosticContext.Push(message);
        }

        public static IDisposable Push(string name, object value)
        {
            return DiagnosticContext.Push(name + ": " + value);
        }
    }
}
