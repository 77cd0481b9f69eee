using System;
using System.Threading;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// Reads the entries of an index (chain) and queues them in portions for the writer of a merged file version.
    /// A failure or cancellation cancels the shared source, so the writer stops too; adding is always completed.
    /// </summary>
    public sealed class RecordIdsPortionReader
    {
        /// <summary>
        /// Entries per portion.
        /// </summary>
        public const int PortionSize = 8192;

        private readonly IBufferService _bufferService;

        public RecordIdsPortionReader(IBufferService bufferService)
        {
            _bufferService = bufferService;
        }

        public void ReadRecordIdsFromIndex(IFileVersionIndexReader fileVersionIndexReader, RecordIdsPortionCollection target, CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;
            try
            {
                var portion = new RecordIdsPortion(PortionSize);
                fileVersionIndexReader.ForEachIndexEntry((block, recordId) =>
                {
                    token.ThrowIfCancellationRequested();
                    portion.Add(block, recordId);
                    if (portion.Count >= PortionSize)
                    {
                        target.Add(portion, token);
                        portion = new RecordIdsPortion(PortionSize);
                    }
                });

                if (portion.Count > 0)
                {
                    target.Add(portion, token);
                }
            }
            catch
            {
                cancellationTokenSource.Cancel();
                throw;
            }
            finally
            {
                target.CompleteAdding();
            }
        }
    }
}
