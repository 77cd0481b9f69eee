/*
 * Adds integrity checks to each response read by the base reader stream. The preamble length must
 * equal the requested block count times 8192, and the payload must match a hash that the server
 * sends before it. A mismatch raises CorruptTransferPackageException. HandleResponse catches it,
 * logs it and reports it through PackageCorrupted instead of letting it propagate.
 * HandleQueuedResponse then dequeues that request and the connection stays open. On a length
 * mismatch the rest of the response is skipped first, so the stream lines up with the next
 * response.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Hash;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Transfer;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

#endregion

namespace Replay.Core.Implementation.Transfer
{
  public class VolumeDataReaderStreamWithVerification : VolumeDataReaderStream
  {
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    private readonly IHashCalculator _hashCalculator;

    public VolumeDataReaderStreamWithVerification(IVolumeTransferDataConnectionFactory connectionFactory, IBufferService bufferService, VolumeTransferJobRequest request, CancellationToken token, BlockingCollection<TransferDataIORequest> readRequestsQueueQueue, BlockingCollection<VolumeDataRead> writeRequestsQueue, IHashCalculator hashCalculator, IPerformanceCounter readOperationsCounter, IPerformanceCounter readBytesCounter, IPerformanceCounter writeRequestQueueSizeCounter)
      : base(connectionFactory, bufferService, request, token, readRequestsQueueQueue, writeRequestsQueue, readOperationsCounter, readBytesCounter, writeRequestQueueSizeCounter)
    {
      _hashCalculator = hashCalculator;
    }

    /// <summary>
    /// The cast requires the current connection to implement the verifying interface; otherwise it
    /// throws InvalidCastException.
    /// </summary>
    protected new IVolumeTransferDataConnectionWithVerification VolumeTransferDataConnection
    {
      get { return (IVolumeTransferDataConnectionWithVerification)base.VolumeTransferDataConnection; }
    }

    protected override void HandleResponse(TransferDataIORequest ioRequest)
    {
      try
      {
        base.HandleResponse(ioRequest);
      }
      catch (CorruptTransferPackageException exception)
      {
        _logger.ErrorException(exception, "Handle Response failed. Will retry");
        // Subscribers get the failed request; the base loop goes on with the next response.
        OnPackageCorruptedHandler(new CorruptTransferPackageEventArgs(ioRequest));
      }
    }

    protected override void ReadDataBuffer(uint length, IBuffer<byte> buffer)
    {
      // The hash is read before the payload because it comes first on the wire.
      byte[] expectedHash = VolumeTransferDataConnection.ReadDataHash();

      base.ReadDataBuffer(length, buffer);

      // Hashes exactly the bytes just written into the buffer's slice of its block.
      byte[] actualHash = _hashCalculator.ComputeHashForBuffer(buffer.Block, buffer.StartingOffset, length);
      VerifyHashes(expectedHash, actualHash);
    }

    protected override void ReadResponsePreamble(TransferDataIORequest ioRequest, out uint dataLength)
    {
      base.ReadResponsePreamble(ioRequest, out dataLength);
      // Example: BlockLength 2 expects a dataLength of 16384.
      uint expectedLength = ioRequest.BlockLength * 8192u;
      if (expectedLength != dataLength)
      {
        SkipEntireReponse(dataLength);
        throw new CorruptTransferPackageException(String.Format(TransferLocalization.Culture, "The request length and transfer length are not equals\r\n\tLength:{0}\r\n\tOffset:{1}", ioRequest.BlockLength, ioRequest.BlockOffset));
      }
    }

    /// <summary>
    /// Unequal hash lengths throw InvalidOperationException, which the HandleResponse override does
    /// not catch, so it escapes the loop.
    /// </summary>
    private static void VerifyHashes(IList<byte> expectedHash, IList<byte> actualHash)
    {
      if (expectedHash.Count != actualHash.Count)
      {
        throw new InvalidOperationException(string.Format(TransferLocalization.Culture, "Expected hash length is not equal to actual hash length"));
      }

      for (int i = 0; i < expectedHash.Count; i++)
      {
        if (expectedHash[i] != actualHash[i])
        {
          throw new CorruptTransferPackageException(string.Format(TransferLocalization.Culture, "Expected hash is not equal to actual hash"));
        }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
    private void SkipEntireReponse(uint dataLength)
    {
      // Example: a received data length of 16384 with a 32-byte hash gives 16384 + 4 + 32 = 16420 bytes.
      uint count = dataLength;
      count += 4;
      count += _hashCalculator.HashBufferLength;
      try
      {
        // Failures are only logged, so the caller still throws CorruptTransferPackageException.
        VolumeTransferDataConnection.Skip(count);
      }
      catch (Exception e)
      {
        _logger.ErrorException(e, "Error during skipping data");
      }
    }
  }
}
