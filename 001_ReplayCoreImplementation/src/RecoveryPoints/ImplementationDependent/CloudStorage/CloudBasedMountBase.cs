/*
 * Runs a background loop that keeps a remote file handle alive for as long as a derived mount
 * needs it. StartKeepAliveTask starts the loop, and StopKeepAliveTask cancels it through the
 * shared cancellation source. StartKeepAliveTask must be called before StopKeepAliveTask, because
 * the stop method uses the task that the start method stores.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Cloud.DRaaS.Common.StorageService.Client;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "No")]
    internal abstract class CloudBasedMountBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Created once per instance and never replaced, so after StopKeepAliveTask cancels it, a
        /// new keep-alive loop would exit at its first check.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private Task _keepAliveTask;

        protected CloudBasedMountBase()
        {
            _cancellationTokenSource = new CancellationTokenSource();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It should not throw")]
        protected void StartKeepAliveTask(IStorageServiceClient client, IRemoteFileHandle fileHandle)
        {
            _keepAliveTask = Task.Factory.StartNew(() =>
            {
                // Cancellation is checked only between iterations, so a stop request can wait for
                // up to a minute of sleep to end.
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        client.KeepAlive(fileHandle);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Keep-alive failed");
                    }

                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        protected void StopKeepAliveTask()
        {
            _cancellationTokenSource.Cancel();
            // This line reads the task stored by StartKeepAliveTask.
            _keepAliveTask.WaitForCompletionStatus();
        }
    }
}
