/*
 * The constructor opens the file once to fix the page size and page count. StartReading then runs
 * long-running tasks, each with its own read-only stream; they claim block numbers from one shared
 * counter, read each block whole and add it to the caller's bounded collection, so blocks arrive
 * in no fixed order. When all readers are done, the collection is closed for adding, and any
 * reader failure or cancellation faults the returned task.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    /// <summary>
    /// Reads the pages of an .edb file through its path on the locally mounted volume image: first a block of the
    /// two header pages, then blocks of at most maxEdbPagesExtentSize data pages, with up to maxParallelReads reads
    /// at once. The page size comes from the database header (or, if the header gives none, from the Exchange
    /// version).
    /// </summary>
    public class EdbReader : IEdbReader
    {
        private const uint HeaderPagesCount = 2;
        private const uint EdbSignature = 0x89ABCDEF;
        /// <summary>
        /// Byte offsets inside the first header page: the signature is a 32-bit value at offset 4,
        /// and the page size is one at offset 236.
        /// </summary>
        private const int HeaderSignatureOffset = 4;
        private const int HeaderPageSizeOffset = 236;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly EdbFile _edbFile;
        private readonly uint _pagesPerBlock;
        private readonly uint _maxParallelReads;
        private long _nextBlock;

        public EdbReader(EdbFile edbFile, uint maxEdbPagesExtentSize, uint maxParallelReads)
        {
            _edbFile = edbFile;
            // Zero limits become 1, so there is always at least one reader and blocks are never
            // empty.
            _pagesPerBlock = Math.Max(1, maxEdbPagesExtentSize);
            _maxParallelReads = Math.Max(1, maxParallelReads);

            if (!File.Exists(edbFile.Path))
            {
                throw new FileNotFoundException(ExchangeLocalization.DatabaseEDBFileHasNotBeenFound, edbFile.Path);
            }

            using (var stream = OpenFile())
            {
                EdbPageSize = ReadPageSize(stream, edbFile.EdbVersion);

                // The file must consist of whole pages and hold both header pages: with 32768-byte
                // pages, 327680 bytes pass as 10 pages, while 32768 or 330000 bytes fail.
                if (stream.Length % EdbPageSize != 0 || (ulong) stream.Length < HeaderPagesCount * EdbPageSize)
                {
                    throw new InvalidDataException(ExchangeLocalization.EDBFileIsCorruptedDueToUnexpectedSize);
                }

                PagesToRead = (ulong) stream.Length / EdbPageSize;
            }

            _logger.Debug("Database '{0}': {1} pages of {2} bytes to read", edbFile.Path, PagesToRead, EdbPageSize);
        }

        public uint EdbPageSize { get; private set; }

        public ulong PagesToRead { get; private set; }

        /// <summary>
        /// Completes adding to the collection once every page is in it (or the reading failed or was canceled).
        /// </summary>
        public Task StartReading(BlockingCollection<EdbPagesBlock> edbPageBlockCollection, CancellationToken cancellationToken)
        {
            // Resetting the counter makes each call start again at block 0; all readers of one
            // call share it.
            _nextBlock = 0;
            var readers = Enumerable.Range(0, (int) _maxParallelReads)
                                    .Select(_ => Task.Factory.StartNew(() => ReadBlocks(edbPageBlockCollection, cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default))
                                    .ToArray();

            return Task.Factory.ContinueWhenAll(readers, tasks =>
            {
                // Closing the collection first lets the checkers taking from it finish; WaitAll
                // then rethrows the readers' failures or cancellation, so the returned task
                // faults.
                edbPageBlockCollection.CompleteAdding();
                Task.WaitAll(tasks);
            });
        }

        public void Dispose()
        {
        }

        private void ReadBlocks(BlockingCollection<EdbPagesBlock> edbPageBlockCollection, CancellationToken cancellationToken)
        {
            using (var stream = OpenFile())
            {
                while (true)
                {
                    // Checked before each block is claimed, so cancellation takes effect between
                    // blocks or while waiting in Add.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Block 0 holds the header pages alone; block n > 0 the data pages from 2 + (n - 1) * pagesPerBlock.
                    var block = (ulong) Interlocked.Increment(ref _nextBlock) - 1;
                    var firstPage = block == 0 ? 0 : HeaderPagesCount + (block - 1) * _pagesPerBlock;
                    // With 10 pages and 4 pages per block, block 0 reads pages 0–1, block 1 pages
                    // 2–5 and block 2 pages 6–9; block 3 starts at 10, past the end, so its reader
                    // stops, and other readers stop the same way on later numbers.
                    if (firstPage >= PagesToRead)
                    {
                        return;
                    }

                    // The last block may be short: with 11 pages, block 3 holds page 10 alone.
                    var pagesCount = block == 0 ? HeaderPagesCount : (uint) Math.Min(_pagesPerBlock, PagesToRead - firstPage);
                    var data = new byte[pagesCount * EdbPageSize];
                    stream.Position = (long) (firstPage * EdbPageSize);
                    // Read may return fewer bytes than asked, so it loops; zero means the file
                    // ended early, for example because it shrank after the size check.
                    for (var read = 0; read < data.Length;)
                    {
                        var count = stream.Read(data, read, data.Length - read);
                        if (count == 0)
                        {
                            throw new InvalidDataException(ExchangeLocalization.EDBFileIsCorruptedDueToUnexpectedSize);
                        }

                        read += count;
                    }

                    var pagesNumbers = Enumerable.Range(0, (int) pagesCount).Select(i => (uint) (firstPage + (ulong) i)).ToArray();
                    var edbPagesBlock = new EdbPagesBlock(new AdHocBuffer<byte>(data), pagesNumbers, EdbPageSize, _edbFile.EdbVersion, block == 0);
                    try
                    {
                        // Add waits while the collection is full and honors the token; on any
                        // failure the block is disposed here, since nothing else owns it yet.
                        edbPageBlockCollection.Add(edbPagesBlock, cancellationToken);
                    }
                    catch (InvalidOperationException) when (edbPageBlockCollection.IsAddingCompleted)
                    {
                        // A checker failed and closed the collection: its error is the one that counts.
                        edbPagesBlock.Dispose();
                        return;
                    }
                    catch
                    {
                        edbPagesBlock.Dispose();
                        throw;
                    }
                }
            }
        }

        private FileStream OpenFile()
        {
            // Sharing read, write and delete lets every reader open its own stream while other
            // processes keep the file open.
            return new FileStream(_edbFile.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static uint ReadPageSize(Stream stream, ExchangeServerVersion edbVersion)
        {
            var header = new byte[HeaderPageSizeOffset + 4];
            // The header value is used only if all 240 bytes were read, the signature matches, and
            // the size is a power of two from 2048 to 32768: 8192 & 8191 is 0 and passes, while
            // 12288 & 12287 is 8192 and fails.
            if (stream.Read(header, 0, header.Length) == header.Length && BitConverter.ToUInt32(header, HeaderSignatureOffset) == EdbSignature)
            {
                var pageSize = BitConverter.ToUInt32(header, HeaderPageSizeOffset);
                if (pageSize >= 2048 && pageSize <= 32768 && (pageSize & (pageSize - 1)) == 0)
                {
                    return pageSize;
                }
            }

            // Otherwise the version decides: 8192 for one version, 32768 for three others, and any
            // other version throws.
            switch (edbVersion)
            {
                case ExchangeServerVersion.Exchange2007:
                    return 8192;
                case ExchangeServerVersion.Exchange2010:
                case ExchangeServerVersion.Exchange2013:
                case ExchangeServerVersion.Exchange2016:
                    return 32768;
                default:
                    throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeVersionIsNotSupported, edbVersion));
            }
        }
    }
}
