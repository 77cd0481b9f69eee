/*
 * Declares a disposable checker that exposes a ulong byte total and a cancellable asynchronous
 * check reporting through a ProgressCallback.
 */
using Replay.Common.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IExchangeDatabaseChecker : IDisposable
    {
        ulong TotalBytesToProcess { get; }

        Task StartDatabaseCheck(CancellationToken cancellationToken, ProgressCallback progressCallback);
    }
}
