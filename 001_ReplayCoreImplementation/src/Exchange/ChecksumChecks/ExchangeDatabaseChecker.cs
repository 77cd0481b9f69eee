/*
 * Connects one reader task and the checkers through a shared bounded collection under one linked
 * cancellation, which either the caller or enough mismatches can trigger. Each checker reports
 * mismatches through an event and progress through a callback, both guarded by locks because
 * checkers run concurrently. A continuation that always runs disposes unconsumed blocks, turns the
 * outcome into one exception, and disposes the cancellation sources and the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Logging;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    /// <summary>
    /// Checks the page checksums of one Exchange database: one reader fills a queue of at most maxBuffersCount page
    /// blocks, maxParallelChecks checkers empty it. The mismatches are gathered up to maxChecksumMismatches (the
    /// check stops there); any mismatch ends the check with a <see cref="ChecksumCheckFailedException"/>.
    /// </summary>
    public class ExchangeDatabaseChecker : IExchangeDatabaseChecker
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly EdbFile _edbFile;
        private readonly IEdbReader _edbReader;
        private readonly IEdbChecksumCheckerFactory _edbChecksumCheckerFactory;
        private readonly uint _maxParallelChecks;
        private readonly uint _maxChecksumMismatches;
        private readonly uint _maxBuffersCount;

        public ExchangeDatabaseChecker(EdbFile edbFile, IEdbReader edbReader, IEdbChecksumCheckerFactory edbChecksumCheckerFactory, uint maxParallelChecks, uint maxChecksumMismatches, uint maxBuffersCount)
        {
            _edbFile = edbFile;
            _edbReader = edbReader;
            _edbChecksumCheckerFactory = edbChecksumCheckerFactory;
            // Zero limits become 1, so there is at least one checker, room for one block and a
            // mismatch limit that can be reached.
            _maxParallelChecks = Math.Max(1, maxParallelChecks);
            _maxChecksumMismatches = Math.Max(1, maxChecksumMismatches);
            _maxBuffersCount = Math.Max(1, maxBuffersCount);
        }

        public ulong TotalBytesToProcess
        {
            // For EdbReader this equals the file length, since its constructor requires whole
            // pages.
            get { return _edbReader.PagesToRead * _edbReader.EdbPageSize; }
        }

        public Task StartDatabaseCheck(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            var failedResults = new PageVerificationFailedResultCollection();
            var enoughMismatches = new CancellationTokenSource();
            // Cancelling either source stops the reader and the checkers alike.
            var checkCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, enoughMismatches.Token);
            var edbPageBlocks = new BlockingCollection<EdbPagesBlock>((int) _maxBuffersCount);
            var total = TotalBytesToProcess;
            ulong processedBytes = 0;
            var progressLock = new object();

            var tasks = new List<Task> { _edbReader.StartReading(edbPageBlocks, checkCancellation.Token) };
            for (var i = 0; i < _maxParallelChecks; i++)
            {
                var checker = _edbChecksumCheckerFactory.Create();
                checker.ChecksumCheckFailed += (sender, e) =>
                {
                    lock (failedResults)
                    {
                        // Takes only what still fits: with a limit of 10, 8 already kept and 5
                        // new, 2 are added and the check is cancelled. The Min keeps the unsigned
                        // subtraction from wrapping once the count reaches the limit.
                        failedResults.AddRange(e.FailedResultCollection.Take((int) (_maxChecksumMismatches - Math.Min(_maxChecksumMismatches, (uint) failedResults.Count))));
                        if (failedResults.Count >= _maxChecksumMismatches)
                        {
                            enoughMismatches.Cancel();
                        }
                    }
                };
                tasks.Add(checker.StartChecksumChecking(edbPageBlocks, checkCancellation.Token, pagesCount =>
                {
                    // One report at a time, so the progress never goes back.
                    lock (progressLock)
                    {
                        // Each report adds its pages times the page size: 4 pages of 32768 bytes
                        // add 131072.
                        processedBytes += (ulong) pagesCount * _edbReader.EdbPageSize;
                        if (progressCallback != null)
                        {
                            progressCallback(processedBytes, total);
                        }
                    }
                }));
            }

            // Passing CancellationToken.None makes the continuation run even when the check is
            // cancelled, so cleanup always happens.
            return Task.Factory.ContinueWhenAll(tasks.ToArray(), finished =>
            {
                try
                {
                    EdbPagesBlock leftBlock;
                    // Blocks still queued belong to no checker now, so they are disposed here.
                    while (edbPageBlocks.TryTake(out leftBlock))
                    {
                        leftBlock.Dispose();
                    }

                    // Mismatches win over every other outcome, including the cancellation caused
                    // by reaching the mismatch limit.
                    if (failedResults.Count > 0)
                    {
                        _logger.Warn("Database '{0}' has {1} checksum mismatches", _edbFile.Path, failedResults.Count);
                        throw new ChecksumCheckFailedException(string.Format(CultureInfo.InvariantCulture, "Checksum verification failed for {0} page(s) of database '{1}'",
                                                                             failedResults.Count, _edbFile.DisplayPath ?? _edbFile.Path), failedResults);
                    }

                    // The caller's cancellation comes before task errors, which cancellation
                    // itself can produce: the reader's task faults when its readers were
                    // cancelled.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each faulted task's exceptions are flattened into one list, so nested
                    // aggregates come out as one level.
                    var errors = finished.Where(x => x.IsFaulted).SelectMany(x => x.Exception.Flatten().InnerExceptions).ToList();
                    if (errors.Any())
                    {
                        throw new AggregateException(errors);
                    }
                }
                finally
                {
                    checkCancellation.Dispose();
                    enoughMismatches.Dispose();
                    edbPageBlocks.Dispose();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        public void Dispose()
        {
            _edbReader.Dispose();
        }
    }
}
