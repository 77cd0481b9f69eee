/*
 * Runs a stream operation so that cancelling the token closes the stream. An
 * ObjectDisposedException seen after cancellation is turned into an OperationCanceledException.
 */
using System;
using System.IO;
using System.Threading;

namespace Replay.Core.Implementation.Utilities
{
    public static class StreamExtensions
    {
        public static T ExecuteWithCancelling<T>(this Stream stream, Func<T> func, CancellationToken cancellationToken)
        {
            // Disposing the registration stops the close from firing after func returns.
            using (CancellationTokenRegistration ctReg = cancellationToken.Register(stream.Close))
            {
                try
                {
                    return func();
                }
                catch (ObjectDisposedException)
                {
                    // If the token was cancelled, this throws OperationCanceledException;
                    // otherwise the original exception is rethrown.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }

        public static void ExecuteWithCancelling(this Stream stream, Action action, CancellationToken cancellationToken)
        {
            ExecuteWithCancelling(
                    stream,
                    () =>
                        {
                            // The dummy result lets the action reuse the generic overload.
                            action();
                            return 0;
                        },
                    cancellationToken);
        }
    }
}
