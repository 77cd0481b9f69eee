/*
 * Declares a disposable reader that exposes page size and pages to read. Its StartReading takes
 * the same BlockingCollection of EdbPagesBlock type that IEdbChecksumChecker accepts.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IEdbReader : IDisposable
    {
        uint EdbPageSize { get; }

        ulong PagesToRead { get; }

        Task StartReading(BlockingCollection<EdbPagesBlock> edbPageBlockCollection, CancellationToken cancellationToken);
    }
}
