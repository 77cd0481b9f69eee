/*
 * Checks a snapshot against its stored data in two separate passes. VerifyLinkage compares the
 * linkage held in the snapshot's specification with the linkage read back through ReadO3ELinkage.
 * Where a neighbour name differs, it relinks to the registry entry named in the specification.
 * VerifyChecksum reads every block range that the records producer yields for the configured data
 * file and bitmap, and reports the bytes of each range to an optional progress callback. Both
 * passes log a failure and then rethrow it.
 */
using System;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public class VolumeSnapshotReadChecker : IVolumeSnapshotIntegrityChecker
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Supplies the encryption flag, the read buffer size, the data file and the bitmap used by
        /// the read pass.
        /// </summary>
        private readonly SnapshotIntegrityCheckerParameters _parameters;

        public VolumeSnapshotReadChecker(SnapshotIntegrityCheckerParameters parameters)
        {
            _parameters = parameters;
        }

        public void VerifyLinkage(IO3EVolumeSnapshot snapshot, CancellationToken cancellationToken, Action<ulong> progress)
        {
            try
            {
                // The cast throws for a snapshot that does not implement the internal interface,
                // and the catch below logs and rethrows that exception.
                var snapshotInternal = (IO3EVolumeSnapshotInternal)snapshot;
                var originalLinkage = snapshotInternal.Specification.O3ELinkage;
                var ocarinaLinkage = snapshotInternal.ReadO3ELinkage();

                // Nothing changes when the two linkages are equal. Otherwise each side is handled
                // separately, and only when the specification names a neighbour that differs
                // ignoring case, so a case-only difference or an empty specification name leaves
                // that side as it is.
                if (!ocarinaLinkage.Equals(originalLinkage))
                {
                    if (!string.IsNullOrEmpty(originalLinkage.NextSnapshotName) && !string.Equals(ocarinaLinkage.NextSnapshotName, originalLinkage.NextSnapshotName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Error("Child snapshot in ocarina linkage: {0} is different from our linkage: {1}", ocarinaLinkage.NextSnapshotName, originalLinkage.NextSnapshotName);
                        var nextSnapshot = snapshotInternal.VolumeSnapshotRegistry.FindSnapshotByName(originalLinkage.NextSnapshotName);
                        if (nextSnapshot != null)
                        {
                            // The specification's neighbour wins: the snapshot is relinked to the
                            // registry entry found under that name.
                            snapshotInternal.SetNextSnapshotAccordingToO3E(nextSnapshot, true);
                        }
                        else
                        {
                            // A missing registry entry is only logged, so verification goes on to
                            // the other side and does not throw.
                            _logger.Error("Couldn't find next snapshot '{0}' in snapshot registry.", originalLinkage.NextSnapshotName);
                        }
                    }

                    if (!string.IsNullOrEmpty(originalLinkage.PreviousSnapshotName) && !string.Equals(ocarinaLinkage.PreviousSnapshotName, originalLinkage.PreviousSnapshotName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Error("Parent snapshot in ocarina linkage: {0} is different from our linkage: {1}", ocarinaLinkage.PreviousSnapshotName, originalLinkage.PreviousSnapshotName);
                        var previousSnapshot = snapshotInternal.VolumeSnapshotRegistry.FindSnapshotByName(originalLinkage.PreviousSnapshotName);
                        if (previousSnapshot != null)
                        {
                            snapshotInternal.SetPreviousSnapshotAccordingToO3E(previousSnapshot, true);
                        }
                        else
                        {
                            _logger.Error("Couldn't find previous snapshot '{0}' in snapshot registry.", originalLinkage.PreviousSnapshotName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // throw; keeps the original stack trace after the snapshot's name and Scid are
                // logged.
                _logger.ErrorException(e, "Linkage verification for snapshot {0}:{1} failed.", snapshot.Specification.Name, snapshot.Specification.Scid);
                throw;
            }
        }

        public void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress)
        {
            ReadAllSnapRecords(cancellationToken, progress);
        }

        private void ReadAllSnapRecords(CancellationToken cancellationToken, Action<ulong> progress)
        {
            // Block size is O3EConstants.BlockSize when encryption is on and 8192 bytes otherwise.
            // For example, a 1,048,576-byte read buffer with 8192-byte blocks gives 128 blocks per
            // buffer.
            var blockSize = (uint)(_parameters.PipelineParameters.Encrypt ? (int)O3EConstants.BlockSize : 8192);
            var blocksPerBuffer = _parameters.LowLevelConfiguration.ReadBufferSize / blockSize;
            var dataFile = _parameters.DataFile;
            var bitmap = _parameters.Bitmap;
            _logger.Debug("Started data verification by reading of Snapshot {0}", dataFile.FullPath);
            ulong blocksVerified = 0;
            var recordsProducerFactory = new O3ERecordsProducerFactory();
            try
            {
                var blocksRangeProducer = recordsProducerFactory.Create(dataFile, bitmap, blockSize, blocksPerBuffer, cancellationToken, "reading");
                // Enumerating the producer is what performs the reads, and the cancellation token
                // goes to the producer rather than being checked here.
                foreach (BlocksRange blocksRange in blocksRangeProducer)
                {
                    // Progress receives the bytes of this range only, not a running total, so 16
                    // blocks of 8192 bytes report 131072. Widening both factors to ulong first
                    // keeps the product from overflowing.
                    UpdateProgress(progress, (ulong)blockSize * (ulong)blocksRange.BlocksCount);
                    // Just force enumeration, all verification work is done inside BlocksRange producer
                    blocksVerified += blocksRange.BlocksCount;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged before the rethrow.
                _logger.Error("Data verification by reading of Snapshot {0} failed. Error: {1}", dataFile.FullPath, e.Message);
                throw;
            }
            // Logged only after every range has been read without an exception.
            _logger.Debug("{0} verified", BytesFormatter.Format((long)blocksVerified * blockSize));
        }

        private static void UpdateProgress(Action<ulong> progress, ulong bytesProcessed)
        {
            // A null callback simply turns progress reporting off.
            if (progress != null)
            {
                progress(bytesProcessed);
            }
        }
    }
}
