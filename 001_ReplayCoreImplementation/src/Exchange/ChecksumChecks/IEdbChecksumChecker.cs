/*
 * Declares a cancellable asynchronous checksum check that takes a BlockingCollection of
 * EdbPagesBlock items and a uint progress callback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IEdbChecksumChecker
    {
        /// <summary>
        /// Subscribers must attach before calling StartChecksumChecking, or they miss failures
        /// raised earlier in the run.
        /// </summary>
        event EventHandler<ChecksumCheckEventArgs> ChecksumCheckFailed;

        Task StartChecksumChecking(BlockingCollection<EdbPagesBlock> edbPageBlockCollection, CancellationToken cancellationToken, Action<uint> progressCallback);
    }
}
