/*
 * Verifies a snapshot only by reading it: VerifyChecksum walks every range that the records
 * producer yields for the data file and bitmap, without checking any checksum. It reports progress
 * per range and logs the total size at the end. There is no error handling here, so any read
 * failure from the producer reaches the caller, and cancellation works only through the token
 * passed to the producer.
 */
using Replay.Agent.Contracts;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Core.Contracts.O3E;
using Replay.Logging;
using System;
using System.Threading;

namespace Replay.Core.Implementation.O3E
{  
  public class VolumeSnapshotReadChecker : IVolumeSnapshotIntegrityChecker
  {
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    private readonly SnapshotIntegrityCheckerParameters _parameters;

    public VolumeSnapshotReadChecker(SnapshotIntegrityCheckerParameters parameters)
    {
      _parameters = parameters;
    }

    public void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress)
    {
      ReadAllSnapRecords(cancellationToken, progress);
    }

    private void ReadAllSnapRecords(CancellationToken cancellationToken, Action<ulong> progress)
    {
      uint recordMaxSizeInBytes = _parameters.PipelineParameters.Encrypt ? O3EConstants.BlockSize : 8192u;
      // Sizing matches the integrity checker: record size depends on encryption, and records per
      // read is the buffer size divided by it, truncated.
      uint recordsCount = _parameters.LowLevelConfiguration.ReadBufferSize / recordMaxSizeInBytes;
      var dataFile = _parameters.DataFile;
      var bitmap = _parameters.Bitmap;
      _logger.Debug("Started data verification by reading of Snapshot {0}", dataFile.FullPath);
      ulong totalBytesRead = 0;

      var dataProducer = new O3ERecordsProducerFactory();

      foreach (var record in dataProducer.Create(dataFile, bitmap, recordMaxSizeInBytes, recordsCount, cancellationToken, "reading"))
      {
        UpdateProgress(progress, (ulong)recordMaxSizeInBytes * record.BlocksCount);
        // Accumulates block counts rather than bytes; the closing log converts them by multiplying
        // by record size, so 256 blocks of 8192 bytes log 2097152 bytes.
        totalBytesRead += record.BlocksCount;
      }

      _logger.Debug("{0} verified", Common.Implementation.Utilities.BytesFormatter.Format((long)totalBytesRead * recordMaxSizeInBytes));
    }

    private static void UpdateProgress(Action<ulong> progress, ulong bytesProcessed)
    {
      // A null callback is allowed and simply skips reporting.
      if (progress != null)
      {
        progress(bytesProcessed);
      }
    }
  }
}
