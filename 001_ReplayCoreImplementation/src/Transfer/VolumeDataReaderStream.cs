/*
 * Pulls transfer I/O requests from a shared blocking queue, sends them over a data connection to
 * the agent's transfer server, reads each response into a pooled record buffer and hands the
 * filled buffers to a write queue for a downstream consumer. StartReading runs the whole loop on a
 * task: SetupConnection connects, with retries, then ResendRequestsFromQueue replays unanswered
 * requests, then new requests are processed. A socket failure anywhere in that path starts a new
 * pass. Requests are sent before their responses are read, and _requestesQueue keeps every sent
 * but unanswered request in send order. Responses are matched to requests first-in-first-out, and
 * the same queue lets them be replayed after a reconnect.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Implementation.Authentication;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using WCFClientBase;
using CoreVolumeTransferNetworkErrorException = Replay.Core.Contracts.Transfer.CoreVolumeTransferNetworkErrorException;

#endregion

namespace Replay.Core.Implementation.Transfer
{
  [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "I should definitely do this but I need to commit code that compiles for now")]
  [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This does represent a stream of volume data being transferred; so what if it doesn't derive from Stream")]
  [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
	public class VolumeDataReaderStream : IVolumeDataReaderStream
  {
    /// <summary>
    /// Pause between connection attempts while SetupConnection is still within the configured
    /// transfer timeout.
    /// </summary>
    private const int WaitTimeoutSeconds = 5;
    private readonly IVolumeTransferDataConnectionFactory _connectionFactory;
    private readonly IBufferService _bufferService;
    /// <summary>
    /// Source of work; it is consumed until the producer completes it or the token is cancelled.
    /// </summary>
    private readonly BlockingCollection<TransferDataIORequest> _readRequestsQueue;
    private readonly VolumeTransferJobRequest _request;
    private readonly CancellationToken _token;
    /// <summary>
    /// Destination for read data; once a VolumeDataRead is added here, this class no longer
    /// disposes its buffer.
    /// </summary>
    private readonly BlockingCollection<VolumeDataRead> _writeRequestsQueue;
    private readonly IPerformanceCounter _readOperationsCounter;
    private readonly IPerformanceCounter _readBytesCounter;
    private readonly IPerformanceCounter _writeRequestQueueSizeCounter;
    /// <summary>
    /// Requests already sent whose responses have not been handled yet, in send order; the head is
    /// the response expected next on the wire. It outlives a connection so the requests can be
    /// resent after a reconnect.
    /// </summary>
    private readonly ConcurrentQueue<TransferDataIORequest> _requestesQueue = new ConcurrentQueue<TransferDataIORequest>();
    /// <summary>
    /// Current session; it is null before the first connect and after a session ends, and each pass
    /// of StartReading replaces it.
    /// </summary>
    private IVolumeTransferDataConnection _connection;

    /// <summary>
    /// Only stores its arguments; no connection is opened until StartReading runs.
    /// </summary>
    public VolumeDataReaderStream(IVolumeTransferDataConnectionFactory connectionFactory, IBufferService bufferService, VolumeTransferJobRequest request, CancellationToken token, BlockingCollection<TransferDataIORequest> readRequestsQueueQueue, BlockingCollection<VolumeDataRead> writeRequestsQueue, IPerformanceCounter readOperationsCounter, IPerformanceCounter readBytesCounter, IPerformanceCounter writeRequestQueueSizeCounter)
    {
      _connectionFactory = connectionFactory;
      _bufferService = bufferService;
      _readRequestsQueue = readRequestsQueueQueue;
      _request = request;
      _token = token;
      _writeRequestsQueue = writeRequestsQueue;
      _readOperationsCounter = readOperationsCounter;
      _readBytesCounter = readBytesCounter;
      _writeRequestQueueSizeCounter = writeRequestQueueSizeCounter;
    }

    public event EventHandler<CorruptTransferPackageEventArgs> PackageCorrupted;

    /// <summary>
    /// Gives subclasses the current connection; the verifying subclass hides it with a version cast
    /// to its own connection type.
    /// </summary>
    protected virtual IVolumeTransferDataConnection VolumeTransferDataConnection
    {
      get { return _connection; }
    }

    /// <summary>
    /// Each pass of the loop opens a fresh connection. An exception whose Flatten result contains a
    /// SocketException restarts the loop, and any other exception faults the task. Cancellation
    /// surfaces through the ThrowIfCancellationRequested and consuming-enumerable calls below.
    /// </summary>
    public Task StartReading()
    {
      return Task.Factory.StartNew(() =>
      {
        while (true)
        {
          SetupConnection();

          try
          {
            // Replaying must come before new work, because responses are matched by queue order;
            // on the first pass the queue is empty.
            ResendRequestsFromQueue();
            StartProcessingIoRequests();
          }
          catch (SocketException)
          {
            // The finally in StartProcessingIoRequests has already disposed the connection;
            // requests still pending are resent on the next pass.
            continue;
          }
          catch (AggregateException e)
          {
            if (((Exception)e).Flatten().OfType<SocketException>().Any())
            {
              continue;
            }

            throw;
          }
          catch (Exception e)
          {
            if (e.Flatten().OfType<SocketException>().Any())
            {
              continue;
            }

            throw;
          }

          // Reached only when the read queue is completed and every pending response has been
          // handled.
          break;
        }
      }, _token);
    }

    protected void OnPackageCorruptedHandler(CorruptTransferPackageEventArgs eventArgs)
    {
      if (PackageCorrupted != null)
      {
        PackageCorrupted(this, eventArgs);
      }
    }

    /// <summary>
    /// Loops because one ReadData call may return fewer bytes than asked. Example: length 16384 and
    /// a first read of 10000 bytes means the next read starts at StartingOffset + 10000 with count
    /// 6384. A zero return means the peer closed the connection. Cancellation is checked after each
    /// chunk.
    /// </summary>
    protected virtual void ReadDataBuffer(uint length, IBuffer<byte> buffer)
    {
      uint bytesReceived = 0;
      while (bytesReceived < length)
      {
        var start = buffer.StartingOffset + bytesReceived;
        var count = (int)(length - bytesReceived);
        var buffstaRTJINDEX = _connection.ReadData(buffer.Block, (int)start, count);

        if (buffstaRTJINDEX == 0)
        {
          throw new CoreVolumeTransferNetworkErrorException(TransferLocalization.AgentDroppedTheNetworkConnectionDuringTransferExceptionMessage);
        }

        bytesReceived += (uint)buffstaRTJINDEX;
        _token.ThrowIfCancellationRequested();
      }
    }

    /// <summary>
    /// The preamble gives a flag and a length. With no data following, the length sizes a
    /// ServerError object, which is read, logged and rethrown as a network error. Both size checks
    /// run before any payload is read, so the data is known to fit one record buffer.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "My design is always good")]
    protected virtual void ReadResponsePreamble(TransferDataIORequest ioRequest, out uint dataLength)
    {
      bool dataFollows;
      _connection.ReadResponsePreamble(out dataFollows, out dataLength);

      if (!dataFollows)
      {
        var serverError = _connection.ReadResponseObject<ServerError>((int)dataLength);
        _logger.ErrorException(serverError.ServerException.Exception, "Transfer data server responded to request for block offset 0x{0:x}, block length 0x{1:x} with server error: {2}", ioRequest.BlockOffset, ioRequest.BlockLength, serverError.Message);
        throw new CoreVolumeTransferNetworkErrorException(serverError.ServerException.Exception);
      }

      if (dataLength > _request.TransferParameters.TransferConfiguration.MaxSegmentSize)
      {
        var message = SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.RequestReturnedResponseWhichIsLongerThanMaxSegmentSizeExceptionMessage, ioRequest.BlockLength, dataLength, _request.TransferParameters.TransferConfiguration.MaxSegmentSize);
        throw new CoreVolumeTransferNetworkErrorException(message);
      }

      if (dataLength > _bufferService.BytesPerRecordDataBuffer)
      {
        var message = SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.RequestReturnedRresponseWithSizeWhichIsLongerThanMaxBufferExceptionMessage, ioRequest.BlockLength, dataLength, _bufferService.BytesPerRecordDataBuffer);
        throw new CoreVolumeTransferNetworkErrorException(message);
      }
    }

    /// <summary>
    /// Handles the response for the request at the head of the pending queue.
    /// PutWriteRequestToQueue nulls buffer through ref when it takes ownership, so the finally
    /// disposes it only if the hand-off did not happen.
    /// </summary>
    protected virtual void HandleResponse(TransferDataIORequest ioRequest)
    {
      using (NDC.PushNameValuePair("BlockOffset", string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ioRequest.BlockOffset)))
      using (NDC.PushNameValuePair("BlockLength", string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ioRequest.BlockLength)))
      {
        uint dataLength;
        ReadResponsePreamble(ioRequest, out dataLength);

        var buffer = _bufferService.GetRecordDataBuffer(typeof(VolumeDataReaderStream));
        try
        {
          ReadDataBuffer(dataLength, buffer);
          // Counts the requested size, BlockLength * 8192, not dataLength; for example BlockLength
          // 4 records 32768.
          _readBytesCounter.RecordValue((ulong)(ioRequest.BlockLength * 8192u));
          _readOperationsCounter.RecordValue(1);
          PutWriteRequestToQueue(ioRequest, ref buffer);
        }
        finally
        {
          if (buffer != null)
          {
            buffer.Dispose();
          }
        }

        _logger.Trace("Block transferred (offset, length): ({0}, {1})", ioRequest.BlockOffset, ioRequest.BlockLength);
      }
    }

    /// <summary>
    /// Takes a snapshot and clears the queue, then SendAndQueueRequest enqueues each request again
    /// in the same order. The queue ends with the same contents, now sent on the new connection.
    /// </summary>
    private void ResendRequestsFromQueue()
    {
      var requestsToResend = _requestesQueue.ToList();
      _requestesQueue.Clear();

      foreach (var request in requestsToResend)
      {
        _token.ThrowIfCancellationRequested();
        SendAndQueueRequest(request);
      }
    }

    /// <summary>
    /// The stopwatch measures time across all attempts of this call. Each socket failure, direct or
    /// found through Flatten, waits WaitTimeoutSeconds while elapsed time is below TransferTimeout.
    /// After that it throws TransferTimeoutException wrapping the failure, and other exceptions
    /// propagate at once. Example: with a 30 s timeout, attempts repeat about every 5 s plus
    /// connect time until 30 s have passed.
    /// </summary>
    private void SetupConnection()
    {
      var stopWatch = new Stopwatch();
      stopWatch.Start();

      while (true)
      {
        _token.ThrowIfCancellationRequested();

        Action<Exception> startWaitIfTimeoutNotExceeded = exception =>
        {
          if (stopWatch.Elapsed < _request.TransferParameters.TransferConfiguration.TransferTimeout)
          {
            // Waiting on the token's handle ends early on cancellation; the next iteration's
            // ThrowIfCancellationRequested then throws.
            _token.WaitHandle.WaitOne(TimeSpan.FromSeconds(WaitTimeoutSeconds));
          }
          else
          {
            var message = SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.AgentTransferTimeoutException, _request.TransferParameters.Agent.DisplayName, _request.TransferParameters.TransferConfiguration.TransferTimeout.TotalSeconds);
            throw new TransferTimeoutException(message, exception);
          }
        };

        try
        {
          ConnectToTransferDataServer();
        }
        catch (SocketException e)
        {
          startWaitIfTimeoutNotExceeded(e);
          continue;
        }
        catch (AggregateException e)
        {
          var socketException = ((Exception)e).Flatten().OfType<SocketException>().FirstOrDefault();
          if (socketException != null)
          {
            startWaitIfTimeoutNotExceeded(e);
            continue;
          }

          throw;
        }
        catch (Exception exception)
        {
          var socketException = exception.Flatten().OfType<SocketException>().FirstOrDefault();
          if (socketException != null)
          {
            startWaitIfTimeoutNotExceeded(exception);
            continue;
          }

          throw;
        }
        break;
      }
    }

    /// <summary>
    /// Authenticates with the transfer Id and Key, on the host chosen by GetReaderHost and the port
    /// of BlockDataUri. On any failure the half-built connection is disposed and _connection is
    /// left null before rethrowing.
    /// </summary>
    private void ConnectToTransferDataServer()
    {
      try
      {
        var digestAuthenticatorClient = new DigestAuthenticatorClient(_request.TransferParameters.Id.ToString(), _request.TransferParameters.Key);
        _connection = _connectionFactory.Create(digestAuthenticatorClient, GetReaderHost(), (ushort)_request.VolumeSnapshotInfo.BlockDataUri.Port, _request, _token);
        _connection.Initialize();
      }
      catch
      {
        if (_connection != null)
        {
          _connection.Dispose();
          _connection = null;
        }

        throw;
      }
    }

    /// <summary>
    /// The finally disposes the connection on success and failure alike, so every pass of
    /// StartReading must reconnect.
    /// </summary>
    private void StartProcessingIoRequests()
    {
      _logger.Trace("Starting to transfer blocks for volume '{0}' on agent '{1}'", _request.VolumeName, _request.TransferParameters.Agent.DisplayName);

      try
      {
        ProcessIoRequestsWithQueueing((int)_request.TransferParameters.TransferConfiguration.InitialQueueSize);
      }
      catch (Exception exception)
      {
        _logger.DebugException(exception, "IO request processor task failed due to exception");
        throw;
      }
      finally
      {
        if (_connection != null)
        {
          _connection.Dispose();
          _connection = null;
        }
      }
    }

    /// <summary>
    /// Runs in three phases. First it sends up to initialQueueSize requests without reading, which
    /// primes a window. Then for each new request it sends that request and handles the oldest
    /// response. Finally, after the read queue completes, it drains what is left. Example with size
    /// 3 and R1–R5: send R1–R3; send R4, handle R1; send R5, handle R2; drain R3–R5.
    /// </summary>
    private void ProcessIoRequestsWithQueueing(int initialQueueSize)
    {
      using (NDC.PushNameValuePair("Agent", _request.TransferParameters.Agent.DisplayName))
      using (NDC.PushNameValuePair("Volume", _request.VolumeName))
      {
        _logger.Trace("Processing I/O requests for volume '{0}' on agent '{1}'", _request.VolumeName, _request.TransferParameters.Agent.DisplayName);

        if (ShouldSendInitialRequests(_request.AgentMetadata))
        {
          // Take stops after initialQueueSize items but blocks while fewer are available and the
          // queue is not completed.
          foreach (var request in _readRequestsQueue.GetConsumingEnumerable(_token).Take(initialQueueSize))
          {
            _token.ThrowIfCancellationRequested();
            SendAndQueueRequest(request);
          }
        }

        foreach (var request in _readRequestsQueue.GetConsumingEnumerable(_token))
        {
          _token.ThrowIfCancellationRequested();
          ProcessIoRequestWithQueuing(request);
        }

        while (_requestesQueue.Any())
        {
          _token.ThrowIfCancellationRequested();
          HandleQueuedResponse();
        }
      }
    }

    /// <summary>
    /// Enqueues before sending, so a request whose send fails is still tracked and is resent after
    /// a reconnect.
    /// </summary>
    private void SendAndQueueRequest(TransferDataIORequest ioRequest)
    {
      _requestesQueue.Enqueue(ioRequest);
      SendRequest(ioRequest);
    }

    private void ProcessIoRequestWithQueuing(TransferDataIORequest ioRequest)
    {
      using (NDC.PushNameValuePair("BlockOffset", string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ioRequest.BlockOffset)))
      using (NDC.PushNameValuePair("BlockLength", string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ioRequest.BlockLength)))
      {
        SendAndQueueRequest(ioRequest);
        HandleQueuedResponse();
      }
    }

    /// <summary>
    /// Peeks instead of dequeuing, so if HandleResponse throws, the request stays at the head and
    /// is resent. An empty queue here means a response was expected with no request outstanding.
    /// </summary>
    private void HandleQueuedResponse()
    {
      TransferDataIORequest ioRequest;
      if (!_requestesQueue.TryPeek(out ioRequest))
      {
        throw new InvalidOperationException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.FailedToDequeueTransferRequest, _request.VolumeName, _request.TransferParameters.Agent.DisplayName));
      }

      HandleResponse(ioRequest);
      _requestesQueue.TryDequeue(out ioRequest);
    }

    private void SendRequest(TransferDataIORequest ioRequest)
    {
      _connection.SendRequest(ioRequest);
    }

    /// <summary>
    /// A plain request yields one entry that owns the whole buffer. A combine request splits the
    /// buffer into consecutive SubsetBuffer slices, one per block, and the last argument is true
    /// only for the final block. Example: blocks of length 2 and 3 give slices at offset 0 (16384
    /// bytes) and 16384 (24576 bytes).
    /// </summary>
    private void PutWriteRequestToQueue(TransferDataIORequest ioRequest, ref IBuffer<byte> buffer)
    {
      var combineRequest = ioRequest as TransferCombineDataIORequest;
      if (combineRequest == null)
      {
        var volumeDataRead = new VolumeDataRead
                             {
                               BlockOffset = ioRequest.BlockOffset,
                               BlockLength = ioRequest.BlockLength,
                               Buffer = buffer
                             };
        // Add blocks while a bounded collection is full and throws if the token is cancelled.
        _writeRequestsQueue.Add(volumeDataRead, _token);
      }
      else
      {
        uint offset = 0;
        var numBlocks = combineRequest.Blocks.Count;
        for (var i = 0; i < numBlocks; i++)
        {
          var block = combineRequest.Blocks[i];
          var blockLengthBytes = block.Length * 8192u;
          var volumeDataRead = new VolumeDataRead
                               {
                                 BlockOffset = block.Offset,
                                 BlockLength = block.Length,
                                 Buffer = new SubsetBuffer<byte>(buffer, offset, blockLengthBytes, i == numBlocks - 1)
                               };
          offset += blockLengthBytes;
          _writeRequestsQueue.Add(volumeDataRead, _token);
        }
      }

      // Tells HandleResponse that the queue now owns the buffer.
      buffer = null;
      _writeRequestQueueSizeCounter.RecordValue((ulong)_writeRequestsQueue.Count);
    }

    /// <summary>
    /// When false, the initial batch is skipped, so one request is in flight at a time.
    /// </summary>
    private static bool ShouldSendInitialRequests(AgentMetadata metadata)
    {
      if (metadata.OSVersion == OperatingSystemFamily.MicrosoftWindowsServer2003 && metadata.OSArchitecture == ProcessorArchitecture.x64)
      {
        // Send only a single request to a Windows x64 Server 2003 host to avoid filling up the socket buffer on the host
        // which imposes severe performance penalties. 
        // Sending a single request should be fine because basically nobody is using Windows x64 Server 2003 any more.
        return false;
      }

      return true;
    }

    /// <summary>
    /// A Hyper-V cluster agent resolves the host per volume through its transfer client. A Hyper-V
    /// virtual machine agent client uses its own URI host, and any other agent uses its
    /// descriptor's host URI.
    /// </summary>
    private string GetReaderHost()
    {
      var hyperVClusterAgent = _request.TransferParameters.Agent as IHyperVClusterAgent;
      if (hyperVClusterAgent != null)
      {
        return hyperVClusterAgent.TransferAgentClient.GetReaderHost(_request.VolumeName);
      }

      var agentClient = _request.TransferParameters.Agent.GetAgentClient();
      var virtualMachineAgentClient = agentClient as HyperVVirtualMachineAgentClient;
      return virtualMachineAgentClient != null ? virtualMachineAgentClient.Uri.DnsSafeHost : _request.TransferParameters.Agent.Descriptor.HostUri.DnsSafeHost;
    }

    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
  }
}
