/*
 * Builds the reader stream for a transfer job. When the job's transfer configuration enables
 * verification, it returns the hash-verifying subclass with the factory's hash calculator;
 * otherwise it returns the plain reader. The factory holds only the shared services.
 */
using System.Collections.Concurrent;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Hash;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
  public class VolumeDataReaderStreamFactory : IVolumeDataReaderStreamFactory
  {
    private readonly IVolumeTransferDataConnectionFactory _connectionFactory;
    private readonly IBufferService _bufferService;
    private readonly IHashCalculator _hashCalculator;

    public VolumeDataReaderStreamFactory(IVolumeTransferDataConnectionFactory connectionFactory, IBufferService bufferService, IHashCalculator hashCalculator)
    {
      _connectionFactory = connectionFactory;
      _bufferService = bufferService;
      _hashCalculator = hashCalculator;
    }

    /// <summary>
    /// The token, both queues and the three counters pass through unchanged, so the caller keeps
    /// producing into readRequestsQueue and consuming from writeRequestsQueue whichever stream is
    /// returned.
    /// </summary>
    public IVolumeDataReaderStream Create(VolumeTransferJobRequest request, CancellationToken token, BlockingCollection<TransferDataIORequest> readRequestsQueue, BlockingCollection<VolumeDataRead> writeRequestsQueue, IPerformanceCounter readOperationsCounter, IPerformanceCounter readBytesCounter, IPerformanceCounter writeRequestQueueSizeCounter)
    {
      if (request.TransferParameters.TransferConfiguration.EnableVerification)
      {
        return new VolumeDataReaderStreamWithVerification(_connectionFactory, _bufferService, request, token, readRequestsQueue, writeRequestsQueue, _hashCalculator, readOperationsCounter, readBytesCounter, writeRequestQueueSizeCounter);
      }

      return new VolumeDataReaderStream(_connectionFactory, _bufferService, request, token, readRequestsQueue, writeRequestsQueue, readOperationsCounter, readBytesCounter, writeRequestQueueSizeCounter);
    }
  }
}
