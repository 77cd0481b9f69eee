/*
 * Serves one client connection of a binary request/response protocol that mounts a backed-up
 * volume image and streams its data over a socket. Initialization configures the socket and runs
 * an SSPI handshake. After that, each incoming header is dispatched by type to a handler that
 * reads the rest of the request and returns a task doing the work. The mount handler obtains a
 * MountHolder through the shared registry and stores it in _mount, which the metadata, read, write
 * and modified-block handlers then use after checking repository availability. The holder is torn
 * down on dismount, close, disposal, or when the connection's task finishes.
 */
namespace Replay.Core.Implementation.ReplayEngine
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.Runtime.InteropServices;
  using System.Runtime.Serialization;
  using System.Security.Principal;
  using System.ServiceModel.Security;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;

  using Replay.Agent.Contracts.Rollback;
  using RollbackFlags = Replay.Common.Contracts.Rollback.RollbackFlags;
  using Replay.Common.Constants;
  using Replay.Common.Containers.Contracts.Buffers;
  using Replay.Common.Containers.Contracts.Collections;
  using Replay.Common.Containers.Implementation.Buffers;
  using Replay.Common.Contracts.DataAccess;
  using Replay.Common.Contracts.Metadata;
  using Replay.Common.Contracts.Metadata.Storage;
  using Replay.Common.Contracts.Metadata.System;
  using Replay.Common.Contracts.ReplayEngine.Message;
  using Replay.Common.Contracts.Sockets;
  using Replay.Common.Contracts.Storage;
  using Replay.Common.Contracts.VirtualDiskDriver;
  using Replay.Common.Implementation.DataAccess;
  using Replay.Common.Implementation.ReplayEngine.Error;
  using Replay.Common.Implementation.ReplayEngine.Message;
  using Replay.Common.Implementation.Sockets;
  using Replay.Common.Implementation.Storage;
  using Replay.Core.Contracts.Agents;
  using Replay.Core.Contracts.BackgroundJobs;
  using Replay.Core.Contracts.RecoveryPoints;
  using Replay.Core.Contracts.Repositories;
  using Replay.Core.Contracts.ReplayEngine;
  using Replay.Core.Contracts.Sspi;
  using Replay.Core.Contracts.Utilities;
  using Replay.Core.Implementation.Mounts;
  using Replay.Core.Implementation.Rollback;
  using Replay.Localization.Base.Contracts;
  using Replay.Logging;

  /// <summary>
  /// Handlers run on pool tasks but share _mount, the modified-block cursor and the byte counters,
  /// so the counters are updated with Interlocked and the mount field is taken atomically on
  /// teardown.
  /// </summary>
  [SuppressMessage(
    "Microsoft.Maintainability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "This is normal if a project being developed for a long time without any refactorings")]
  public sealed class ReplayEngineSocketConnectionHandler
    : RequestResponseSocketConnectionHandler<ReplayMessageHeader>, IReplayEngineConnection
  {
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

    /// <summary>
    /// Registry shared with other connections; every MountHolder made here receives it, and
    /// MountVolumeImage obtains the connection's holder from it.
    /// </summary>
    private readonly ISharedMountRegistry _mountRegistry;

    /// <summary>
    /// Created in AuthenticateConnection and disposed and nulled in Dispose; AuthenticatedUser,
    /// request dispatch and the mount permission check all read through it.
    /// </summary>
    private ISspiServer _sspiServer;

    /// <summary>
    /// Starts as an empty holder so the mount properties see null mounts rather than a null holder;
    /// it is replaced on mount and becomes null after TearDownMounts.
    /// </summary>
    private MountHolder _mount;

    /// <summary>
    /// Together with the enumerator below, a cursor kept between SendModifiedBlocks requests so
    /// each request continues where the previous one stopped; TearDownMounts clears both.
    /// </summary>
    private IBitmap _modifiedBlocksBitmap;

    /// <summary>
    /// Set to null once every extent has been sent, which makes further requests send a count of
    /// zero until a restart.
    /// </summary>
    private IEnumerator<IndexLengthPair> _modifiedBlocksEnumerator;

    /// <summary>
    /// Running totals of bytes served to and received from the client, added with Interlocked.Add
    /// from task threads.
    /// </summary>
    private long _bytesRead;

    private long _bytesWritten;

    /// <summary>
    /// Guards Dispose so the SSPI server and mounts are released only once.
    /// </summary>
    private bool _disposed;

    public ReplayEngineSocketConnectionHandler(
      IBufferAllocator<byte> allocator,
      CancellationToken cancellationToken,
      ISocket socket,
      ISharedMountRegistry mountRegistry)
      : base(allocator, cancellationToken, socket)
    {
      Id = Guid.NewGuid();

      _mountRegistry = mountRegistry;

      _mount = new MountHolder(_mountRegistry);
    }

    /// <summary>
    /// Dependencies are assigned as properties after construction and are not checked for null;
    /// ReplayEngineService and SspiFactory are used as soon as initialization starts.
    /// </summary>
    [ExternalDependency]
    public IRepositoryStateChecker RepositoryStateChecker { get; set; }

    [ExternalDependency]
    public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

    [ExternalDependency]
    public ISspiFactory SspiFactory { get; set; }

    [ExternalDependency]
    public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

    [ExternalDependency]
    public IReplayEngineServiceInternal ReplayEngineService { get; set; }

    [ExternalDependency]
    public IAgentsProvider AgentsProvider { get; set; }

    public Guid Id { get; private set; }

    public IPEndPoint LocalEndpoint
    {
      get
      {
        return Socket.LocalEndPoint;
      }
    }

    public IPEndPoint RemoteEndpoint
    {
      get
      {
        return Socket.RemoteEndPoint;
      }
    }

    /// <summary>
    /// Guid.Empty when nothing is mounted; writable mounts count too, since they also set
    /// ReadOnlyMount.
    /// </summary>
    public Guid MountedImageAgentId
    {
      get
      {
        var mount = _mount.ReadOnlyMount;

        return mount != null ? mount.VolumeImage.AgentId : Guid.Empty;
      }
    }

    public IVolumeImage MountedImage
    {
      get
      {
        var mount = _mount.ReadOnlyMount;

        return mount != null ? mount.VolumeImage : null;
      }
    }

    /// <summary>
    /// True only for mounts made with the Writable flag, the one path that sets WritableMount.
    /// </summary>
    public bool IsWritableMount
    {
      get
      {
        return _mount.WritableMount != null;
      }
    }

    public MountFlags MountFlags
    {
      get
      {
        return _mount.MountFlags;
      }
    }

    /// <summary>
    /// Reads from the SSPI server, so it works only after AuthenticateConnection has created it and
    /// before Dispose nulls it.
    /// </summary>
    public IPrincipal AuthenticatedUser
    {
      get
      {
        return _sspiServer.AuthenticatedUser;
      }
    }

    /// <summary>
    /// Interlocked.Read returns an untorn 64-bit value even in 32-bit processes; the cast to ulong
    /// reinterprets the non-negative total.
    /// </summary>
    public ulong BytesRead
    {
      get
      {
        return (ulong)Interlocked.Read(ref _bytesRead);
      }
    }

    public ulong BytesWritten
    {
      get
      {
        return (ulong)Interlocked.Read(ref _bytesWritten);
      }
    }

    protected override ILogger Logger
    {
      get
      {
        return _logger;
      }
    }

    /// <summary>
    /// Synchronous close: releases the mount before closing the socket and leaves the connection's
    /// task untouched.
    /// </summary>
    public void Close()
    {
      _logger.Debug("Closing Replay Engine connection and dismounting volume.");

      TearDownMounts();

      Socket.Close();
    }

    /// <summary>
    /// On a pool task, cancels the connection's task, which also completes the task the teardown
    /// continuation from MountVolumeImage waits on. Teardown and socket close sit in finally, so
    /// they run even if cancelling throws.
    /// </summary>
    public Task SafeClose()
    {
      var task = Task.Factory.StartNew(
        () =>
        {
          _logger.Debug("Closing Replay Engine connection and disconnecting from {0}", Socket.RemoteEndPoint);

          try
          {
            TaskCompletionSource.SetCanceled();
          }
          finally
          {
            TearDownMounts();

            if (Socket != null)
            {
              Socket.SafeClose();
            }
          }
        });

      return task;
    }

    /// <summary>
    /// Disposes the SSPI server and tears down mounts once, logging rather than throwing any
    /// teardown failure; the base disposal runs on every call.
    /// </summary>
    [SuppressMessage(
     "Microsoft.Usage",
     "CA2213:DisposableFieldsShouldBeDisposed",
     MessageId = "_mount",
     Justification = "We dispose this object")]
    [SuppressMessage(
      "Microsoft.Design",
      "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "Dispose should not throw")]
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (!_disposed)
        {
          if (_sspiServer != null)
          {
            _sspiServer.Dispose();

            _sspiServer = null;
          }

          try
          {
            TearDownMounts();
          }
          catch (Exception e)
          {
            _logger.ErrorException(e, "Tear down mounts has failed in dispose call");
          }

          _disposed = true;
        }
      }

      base.Dispose(true);
    }

    /// <summary>
    /// Socket options are applied synchronously before the handshake; the SSPI exchange then runs
    /// on a pool task, and the returned task faults if authentication fails.
    /// </summary>
    protected override Task StartInitializingConnection()
    {
      ReplayEngineService.ConfigureSocket(Socket);

      return Task.Factory.StartNew(AuthenticateConnection);
    }

    /// <summary>
    /// The header's Type arrives in network byte order and is converted before matching
    /// MessageType; an unknown value throws synchronously instead of returning a faulted task. The
    /// logging scopes close when this method returns, which can be before the work in the returned
    /// task runs.
    /// </summary>
    protected override Task StartHandlingRequest(ReplayMessageHeader request)
    {
      using (NDC.PushNameValuePair("RemoteEndPoint", Socket.RemoteEndPoint))
      {
        using (NDC.PushNameValuePair("User", _sspiServer.AuthenticatedUser.Identity.Name))
        {
          var type = (MessageType)(int)request.Type.NetworkToHostOrder();

          switch (type)
          {
            case MessageType.MountVolumeImage:
              return HandleMountRequest();

            case MessageType.ReadFileSystemMetadata:
              return HandleReadFileSystemMetadataRequest();

            case MessageType.ReadVolume:
              return HandleReadRequest();

            case MessageType.WriteVolume:
              return HandleWriteRequest();

            case MessageType.SendModifiedBlocks:
              return HandleSendModifiedBlocks();

            case MessageType.DismountVolume:
              return HandleUnmountRequest();

            default:
              _logger.Error("Unrecognized request type {0}", type);
              throw new InvalidOperationException(ReplayEngineLocalization.UnrecognizedRequestType);
          }
        }
      }
    }

    /// <summary>
    /// Sends the next batch of changed extents for a partial mount. The first call, or one with
    /// Restart set, builds a bitmap of changed blocks (all allocated blocks if that fails) and
    /// positions an enumerator on its first extent. Each call then sends up to BlockCount extents
    /// and leaves the enumerator on the first unsent one, so successive calls page through the
    /// bitmap. The reply has no response header: a 4-byte count followed by packed ModifiedBlock
    /// structures.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is recoverable error")]
    private Task HandleSendModifiedBlocks()
    {
      _logger.Trace("Handling send modified blocks");

      return Task.Factory.StartNew(
        () =>
          {
            var mount = _mount.ReadOnlyMount;
            if (mount == null)
            {
              throw new InvalidOperationException(ReplayEngineLocalization.CannotSendModifiedBlocks);
            }

            ThrowIfRepositoryUnavailable();

            // Read after the mount check, so a call with nothing mounted throws before consuming
            // the request body.
            var request = ReadDataStructure<GetModifiedBlocks>();

            var numberOfBlocksToSend = request.BlockCount;

            // Only this mount kind exposes changed and allocated block bitmaps; any other mount is
            // refused.
            var rollbackMount = mount as IVolumeImageReadOnlyPartialMount;

            if (rollbackMount == null)
            {
              throw new InvalidOperationException(ReplayEngineLocalization.CannotSendModifiedBlocksRollback);
            }

            if (request.Restart || _modifiedBlocksBitmap == null)
            {
              try
              {
                _modifiedBlocksBitmap = rollbackMount.GetChangedBlocks();
              }
              catch (Exception e)
              {
                // The fallback sends every allocated block, turning a delta rollback into a full
                // one.
                _logger.WarnException(e, "Failed to get modified blocks for delta rollback. Will perform full rollback");

                _modifiedBlocksBitmap = rollbackMount.GetAllocatedBlocks();
              }

              _modifiedBlocksEnumerator = _modifiedBlocksBitmap.EnumerateExtents().GetEnumerator();
              // Primes the enumerator so Current holds the first extent before the send loop reads
              // it.
              _modifiedBlocksEnumerator.MoveNext();
            }

            // Size of the leading Int32 block count.
            const int PaddingLength = 4;

            var numberOfSentBlocks = 0;

            var structSize = Marshal.SizeOf(typeof(ModifiedBlock));

            var blocks = new List<ModifiedBlock>();

            // After a previous call exhausted the enumerator it is null, so this call sends a
            // count of zero.
            if (_modifiedBlocksEnumerator != null
                && _modifiedBlocksEnumerator.Current != null)
            {
              while (numberOfSentBlocks < numberOfBlocksToSend)
              {
                numberOfSentBlocks++;

                var extent = _modifiedBlocksEnumerator.Current;

                // Extents are in blocks; multiplying by BlockSize gives bytes, e.g. Index 10,
                // Length 3 with 4096-byte blocks becomes Start 40960, Size 12288.
                var block = new ModifiedBlock
                {
                  Start = extent.Index * _modifiedBlocksBitmap.BlockSize,
                  Size = extent.Length * _modifiedBlocksBitmap.BlockSize
                };

                _logger.Trace("Sending modified block (offset, length): ({0}, {1})", extent.Index, extent.Length);

                blocks.Add(block);

                // Advancing here means that when the loop stops at BlockCount, Current already
                // holds the first extent for the next request.
                var hasNext = _modifiedBlocksEnumerator.MoveNext();

                if (!hasNext)
                {
                  _modifiedBlocksEnumerator = null;

                  break;
                }
              }
            }

            // numberOfSentBlocks always equals blocks.Count, so this size matches the length sent
            // below; e.g. three blocks of a 16-byte structure give 3 * 16 + 4 = 52 bytes.
            var responsePayload = new byte[(blocks.Count * structSize) + PaddingLength];

            // Pinned so the array cannot move while StructureToPtr writes through raw pointers
            // into it; the handle is freed in finally.
            var handle = GCHandle.Alloc(responsePayload, GCHandleType.Pinned);

            var basePtr = handle.AddrOfPinnedObject();
            var ptr = basePtr + PaddingLength;

            try
            {
              foreach (var block in blocks)
              {
                Marshal.StructureToPtr(block, ptr, false);

                ptr += structSize;
              }

              // The count goes at the start of the payload, written in host byte order.
              Marshal.WriteInt32(basePtr, numberOfSentBlocks);
            }
            finally
            {
              handle.Free();
            }

            var length = (numberOfSentBlocks * structSize) + PaddingLength;

            Socket.Send(responsePayload, 0, length);
          });
    }

    /// <summary>
    /// Reads the MountVolumeImage structure and then IdLength bytes of UTF-16 text naming the
    /// image, and mounts it on a pool task. For example, an id of "abc" arrives as 6 bytes. A short
    /// read fails the task instead of decoding a partial id.
    /// </summary>
    private Task HandleMountRequest()
    {
      _logger.Trace("Handling mount request");

      Action action = () =>
        {
          var request = ReadDataStructure<MountVolumeImage>();

          var stringSize = (int)request.IdLength;

          var bytes = new byte[stringSize];

          // The id may arrive in pieces; it is read until the length given is complete or the peer stops sending.
          var read = 0;
          int received;
          while (read < stringSize && (received = Socket.Receive(bytes, read, stringSize - read, SocketFlags.None)) > 0)
          {
            read += received;
          }

          if (read != stringSize)
          {
            _logger.Error("Read {0} bytes but couldn't read {1} bytes of MountVolumeImage structure", read, stringSize);

            throw new InvalidOperationException(ReplayEngineLocalization.CouldnTReadedBytesOfMount);
          }

          // Encoding.Unicode is UTF-16 little-endian, so IdLength counts bytes rather than
          // characters.
          var id = Encoding.Unicode.GetString(bytes, 0, (int)stringSize);

          MountVolumeImage(request, id);
        };

      var task = Task.Factory.StartNew(action);

      return task;
    }

    /// <summary>
    /// Consumes the empty request body, releases the mount and completes the connection's task with
    /// a null result; no response is sent. Completion also runs the teardown continuation
    /// registered at mount time, which then finds _mount already null.
    /// </summary>
    private Task HandleUnmountRequest()
    {
      _logger.Trace("Handling unmount request");

      return Task.Factory.StartNew(
        () =>
        {
          ReadDataStructure<EmptyMessage>();

          _logger.Debug("Dismounting due to unmount request from {0}", Socket.RemoteEndPoint);

          TearDownMounts();

          TaskCompletionSource.SetResult((object)null);
        });
    }

    /// <summary>
    /// Replies with a success header, then the echoed request structure with Size set to the length
    /// of what follows, then a LegacyFileHeader, then the VolumeImageHeader serialized with
    /// DataContractSerializer. Any failure sends an error header carrying the exception's code and
    /// fails the task.
    /// </summary>
    private Task HandleReadFileSystemMetadataRequest()
    {
      _logger.Trace("Handling read file system metadata request");

      return Task.Factory.StartNew(
        () =>
        {
          try
          {
            // Read before the mount check, so the body is consumed whether or not a mount exists.
            var requestHeader = ReadDataStructure<ReadFileSystemMetadata>();

            var mount = _mount.ReadOnlyMount;

            if (mount == null)
            {
              throw new InvalidOperationException(ReplayEngineLocalization.FileSystemMetadataCannotBeCompleted);
            }

            ThrowIfRepositoryUnavailable();

            var header = new LegacyFileHeader { Guid = mount.VolumeImage.DriverVolumeId, Epoch = mount.VolumeImage.EpochNumber };
            // ActualCapacity can differ from the image's raw capacity when the mount included
            // previous writes with a non-zero writable capacity.
            header.RawDiskTotalSize = _mount.ActualCapacity;

            byte[] bytes;
            var volumeImageHeader = mount.VolumeImage.ReadHeader();
            // For non-Linux images the header also carries disk geometry, and missing geometry
            // only logs a warning. For Linux images TotalSize carries the allocation unit size
            // instead.
            if (!volumeImageHeader.Metadata.OSVersion.IsLinux())
            {
              try
              {
                FillDiskGeometryInformation(header, volumeImageHeader);
              }
              catch (NotSupportedException e)
              {
                _logger.WarnException(e, "Failed to fill file header with disk geometry information");
              }
            }
            else
            {
              header.TotalSize = mount.VolumeImage.VolumeMetadata.AllocationUnitSize;
            }

            using (var memory = new MemoryStream())
            {
              var serializer = new DataContractSerializer(typeof(VolumeImageHeader));

              serializer.WriteObject(memory, volumeImageHeader);

              bytes = memory.ToArray();
            }

            var responseHeader = requestHeader;
            // For example, if LegacyFileHeader marshals to 512 bytes and the serialized header is
            // 3000 bytes, Size and HeaderLength are both 3512.
            responseHeader.Size = (uint)(Marshal.SizeOf(typeof(LegacyFileHeader)) + bytes.Length);

            header.HeaderLength = responseHeader.Size;

            // Wire order is fixed: response header, echoed request, legacy header, then the
            // serialized bytes.
            SendResponseHeader(null);

            WriteDataStructure(responseHeader);

            WriteDataStructure(header);

            Socket.Send(bytes);
          }
          catch (Exception e)
          {
            // Sends the error header so the client receives the failure code before the task
            // faults.
            SendResponseHeader(e);

            throw;
          }
        });
    }

    /// <summary>
    /// The request body and the mount and repository checks run synchronously, and their failures
    /// are returned as faulted tasks rather than thrown. A boot-sector read may be answered from
    /// metadata; otherwise ChunkIop splits the range, and each chunk is read from the mount and
    /// sent raw with no response header. Multi-chunk reads, and reads at least MinimumAsyncIOLength
    /// long, run on a pool task. A single short chunk is sent from a continuation of the read
    /// itself.
    /// </summary>
    [SuppressMessage(
      "Microsoft.Design",
      "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "This is OK here since we use Task.Factory.FromException")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    private Task HandleReadRequest()
    {
      _logger.Trace("Handling read request");

      var request = ReadDataStructure<ReadOrWrite>();

      var mount = _mount.ReadOnlyMount;
      if (mount == null)
      {
        return Task.Factory.FromException(new InvalidOperationException(ReplayEngineLocalization.CannotBeRequestedUntil));
      }

      try
      {
        ThrowIfRepositoryUnavailable();
      }
      catch (Exception exception)
      {
        var errorMessage = string.Format(CultureInfo.InvariantCulture, "Repository unavailable");
        Logger.ErrorException(exception, errorMessage);

        return Task.Factory.FromException(exception);
      }

      try
      {
        // A completed task means the data has already been written. Exceptions from the metadata
        // lookup, such as a missing volume entry, become a faulted task.
        if (TryHandleReadBootSectorOnSpecificFileSystems(request, mount.VolumeImage.Header))
        {
          return Task.Factory.FromResult(new object());
        }
      }
      catch (Exception e)
      {
        return Task.Factory.FromException(e);
      }

      Tuple<ulong, uint>[] chunks = mount.ChunkIop(request.ByteOffset, request.ByteLength).ToArray();

      // Example: if MinimumAsyncIOLength were 65536, a 4096-byte read that ChunkIop returns as one
      // chunk takes the inline path below. A 1 MiB read, or any read split into several chunks,
      // goes to the pool task.
      if (chunks.Count() != 1 || request.ByteLength >= ReplayEngineService.MinimumAsyncIOLength)
      {
        return Task.Factory.StartNew(
          () =>
          {
            foreach (var chunk in chunks)
            {
              // A fresh buffer per chunk, disposed only after its send has been waited on, so
              // StartSend never reads a disposed buffer.
              using (var buffer = new AdHocBuffer<byte>(new byte[(int)chunk.Item2]))
              {
                _logger.Trace("Reading '{0}' bytes from DVM", chunk.Item2);

                var readTask = mount.StartRead(buffer, chunk.Item1, chunk.Item2);

                var localChunk = chunk;

                var sendTask = readTask.ContinueWith(
                        antecedentReadTask =>
                          {
                            _logger.Trace("Finished reading '{0}' bytes from DVM", localChunk.Item2);

                            antecedentReadTask.PropagateExceptions();

                            _logger.Trace("Sending '{0}' bytes to driver", localChunk.Item2);

                            Interlocked.Add(ref _bytesRead, localChunk.Item2);

                            // Bytes are counted once the read has succeeded, before the send
                            // finishes.
                            return Socket.StartSend(buffer, (int)localChunk.Item2, SocketFlags.None);
                          },
                        TaskContinuationOptions.ExecuteSynchronously)
                  .Unwrap();

                // Waiting on each send before reading the next chunk keeps chunks in offset order
                // on the socket and makes disposing the buffer afterwards valid; the connection's
                // cancellation token aborts the wait.
                sendTask.Wait(CancellationToken);

                _logger.Trace("Finished sending '{0}' bytes to driver", localChunk.Item2);
              }
            }

            _logger.Trace("Finished handling read request");
          });
      }

      _logger.Trace("Performing sync read of 0x{0:x} bytes at 0x{1:x} from volume '{2}' because the minimum async IO length is '{3}'.", request.ByteLength, request.ByteOffset, mount.VolumeImage.DisplayName, ReplayEngineService.MinimumAsyncIOLength);
      // Ownership of this buffer passes to the continuation, which disposes it in finally; the
      // catch below disposes it only if the read could not be started.
      var simpleBuffer = new AdHocBuffer<byte>(new byte[(int)request.ByteLength]);
      try
      {
        _logger.Trace("Reading '{0}' bytes from DVM", request.ByteLength);

        var readTask = mount.StartRead(simpleBuffer, request.ByteOffset, request.ByteLength);

        // ExecuteSynchronously lets the send run on the thread that completes the read; the
        // returned task is this continuation, so it finishes only after the data has been sent.
        var sendTask = readTask.ContinueWith(
                antecedent =>
                {
                  try
                  {
                    _logger.Trace("Finished reading '{0}' bytes from DVM", request.ByteLength);

                    antecedent.PropagateExceptions();

                    _logger.Trace("Sending '{0}' bytes to driver", request.ByteLength);

                    Interlocked.Add(ref _bytesRead, request.ByteLength);

                    Socket.Send(simpleBuffer.Block, (int)simpleBuffer.StartingOffset, (int)request.ByteLength);

                    _logger.Trace("Finished sending '{0}' bytes to driver", request.ByteLength);
                  }
                  finally
                  {
                    simpleBuffer.Dispose();
                  }
                },
                TaskContinuationOptions.ExecuteSynchronously);

        return sendTask;
      }
      catch (Exception e)
      {
        simpleBuffer.Dispose();

        return Task.Factory.FromException(e);
      }
    }

    /// <summary>
    /// Receives a write's data from the socket chunk by chunk and writes each chunk to the writable
    /// mount. Every write is waited for before the next chunk is received. Chunks come from
    /// ChunkIop of the read-only mount, which for writable mounts is the same object as
    /// WritableMount.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "That's correct.")]
    private Task HandleWriteRequest()
    {
      // _mount is null after TearDownMounts; in that case the request body is not read.
      if (_mount == null)
      {
        return Task.Factory.FromException(new InvalidOperationException(ReplayEngineLocalization.CannotBeRequestedUntil));
      }

      _logger.Trace("Handling write request");

      var request = ReadDataStructure<ReadOrWrite>();

      var mount = _mount.ReadOnlyMount;

      var writableMount = _mount.WritableMount;

      // Only mounts made with the Writable flag have a writable mount; other mounts refuse writes.
      if (writableMount == null)
      {
        return Task.Factory.FromException(new InvalidOperationException(ReplayEngineLocalization.WritesCannotBePerformedOn));
      }

      return Task.Factory.StartNew(
        () =>
        {
          ThrowIfRepositoryUnavailable();

          foreach (var chunk in mount.ChunkIop(request.ByteOffset, request.ByteLength))
          {
            var buffer = new AdHocBuffer<byte>(new byte[(int)chunk.Item2]);
            try
            {
              _logger.Trace("Receiving '{0}' bytes from driver", chunk.Item2);

              // ReceiveExactly fills the whole chunk, so each write gets the full length the chunk
              // names.
              Socket.ReceiveExactly(buffer.Block, (int)buffer.StartingOffset, (int)chunk.Item2, SocketFlags.None);

              _logger.Trace("Finished receiving '{0}' bytes from driver, about to write them to DVM", chunk.Item2);

              var writeTask = writableMount.StartWrite(buffer, chunk.Item1, chunk.Item2);

              // it's upon the WriteTask to dispose buffer from now
              buffer = null;

              // Waiting keeps writes sequential, so the counter below only includes data whose
              // write has finished.
              writeTask.Wait(CancellationToken);

              Interlocked.Add(ref _bytesWritten, chunk.Item2);

              _logger.Trace("Finished writing '{0}' bytes to DVM", chunk.Item2);
            }
            catch
            {
              // buffer is non-null only when the failure came before StartWrite took ownership of
              // it.
              if (buffer != null)
              {
                buffer.Dispose();
              }

              throw;
            }
          }

          _logger.Trace("Finished handling write request");
        });
    }

    /// <summary>
    /// Builds a MountRequest from the wire structure and the id, and lets the registry supply the
    /// holder, passing it the overload below that creates one. The continuation ties teardown to
    /// the connection's task, however that task ends. The success response is sent last, after the
    /// mount exists, and mount failures propagate without a response being written here.
    /// </summary>
    private void MountVolumeImage(MountVolumeImage mountRequest, string id)
    {
      var mountRequestObject = new MountRequest
                                 {
                                   Id = id,
                                   MountParameters = mountRequest
                                 };

      _mount = _mountRegistry.GetOrMakeMount(mountRequestObject, MountVolumeImage);

      TaskCompletionSource.Task.ContinueWith(
        _ =>
        {
          _logger.Debug("Connection handler ended, so unmounting volume.");

          TearDownMounts();
        },
        TaskContinuationOptions.ExecuteSynchronously)
        .IgnoreExceptions();

      SendPostMountResponse();
    }

    /// <summary>
    /// Creates a MountHolder for a request. It finds the volume image, checks writable conflicts
    /// and the user's permission, picks a mount kind from the flags, and records the capacity to
    /// report. DeltaRollback or RollForward give a partial read-only mount and override Writable,
    /// which in turn overrides WritablePrevious; with none of these flags the image is mounted
    /// plainly read-only. ClearMounts is registered as the holder's free action.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "That`s correct")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "That`s correct")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's ok")]
    private MountHolder MountVolumeImage(MountRequest mountRequest)
    {
      var id = mountRequest.Id;

      var newMount = new MountHolder(_mountRegistry) { MountRequest = mountRequest };

      var mountRequestFlags = (MountFlags)mountRequest.MountParameters.Flags;
      newMount.MountFlags = mountRequestFlags;

      var cloudMount = mountRequestFlags.IsCloudMount();

      var volumeImage = cloudMount ?
        RecoveryPointsProvider.FindCloudVolumeImage(id)
        : RecoveryPointsProvider.FindVolumeImage(id);

      if (volumeImage == null && !cloudMount)
      {
        // Fallback for non-cloud ids: matches images whose Id ends with the id after the last '#',
        // e.g. a request for "abc" finds an image with Id "x#abc". SingleOrDefault throws if more
        // than one image matches.
        volumeImage = RecoveryPointsProvider
          .FindVolumeImages(x => x.Id.Split(new[] { '#' }).Last() == id)
          .SingleOrDefault();
      }

      if (volumeImage == null)
      {
        _logger.Error("The client is requesting to mount volume image with ID '{0}', but such an image could not be found", id);

        throw new ArgumentException(ReplayEngineLocalization.SpecifiedVolumeImageWas);
      }

      CheckIfVolumeImageMountedWritable(volumeImage, mountRequestFlags);

      // Permission is checked only after the image is found, so an unknown id reports not found
      // rather than access denied.
      if (!ReplayEngineService.CanUserMountVolume(_sspiServer.AuthenticatedUser, volumeImage))
      {
        _logger.Error(
          "The authenticated user '{0}' does not have permission to access the volume image '{1}'",
          _sspiServer.AuthenticatedUser.Identity.Name,
          volumeImage.DisplayName);

        throw new SecurityAccessDeniedException(ReplayEngineLocalization.AuthenticatedUserDoesNotAccess);
      }

      var wantsWritable = false;
      var requestedPrevious = false;
      var deltaRollback = false;
      var rollForward = false;

      // Default capacity reported in metadata; only the WritablePrevious path may replace it.
      newMount.ActualCapacity = volumeImage.VolumeMetadata.RawCapacity;

      if ((mountRequestFlags & MountFlags.DeltaRollback) == MountFlags.DeltaRollback)
      {
        deltaRollback = true;
        _logger.Debug("Delta rollback flag is present");
      }

      if ((mountRequestFlags & MountFlags.RollForward) == MountFlags.RollForward)
      {
        rollForward = true;
        _logger.Debug("Roll forward flag is present");
      }

      if (deltaRollback || rollForward)
      {
        requestedPrevious = false;
        wantsWritable = false;
      }
      else
      {
        if ((mountRequestFlags & MountFlags.Writable) == MountFlags.Writable)
        {
          wantsWritable = true;
        }
        else if ((mountRequestFlags & MountFlags.WritablePrevious) == MountFlags.WritablePrevious)
        {
          requestedPrevious = true;

          var volumeHeader = volumeImage.ReadHeader();

          // A zero WritableCapacity keeps RawCapacity; otherwise it replaces it, e.g. a
          // RawCapacity of 100 GiB is reported as 120 GiB when WritableCapacity is 120 GiB.
          if (volumeHeader.ReplayInfo.WritableCapacity != 0)
          {
            _logger.Debug(
              "The writable version has a non-default raw capacity of {0}; using this value instead of the original {1}",
              volumeHeader.ReplayInfo.WritableCapacity,
              newMount.ActualCapacity);

            newMount.ActualCapacity = volumeHeader.ReplayInfo.WritableCapacity;
          }
        }
      }

      _logger.Debug(
        "Mounting volume image '{0}' {1}",
        volumeImage.DisplayName,
        (wantsWritable ? "writable" : requestedPrevious ? "read-only with previous writes" : "read-only"));

      if (wantsWritable)
      {
        // The same object serves as the read-only mount, so reads, metadata and ChunkIop work
        // unchanged on writable mounts.
        newMount.WritableMount = volumeImage.MountWritable(pinOnCreate: false, mountFlags: mountRequestFlags);
        newMount.ReadOnlyMount = newMount.WritableMount;
      }
      else
      {
        if (deltaRollback || rollForward)
        {
          // StartNumber arrives in network byte order; it is passed to the partial mount together
          // with the epoch chosen below.
          var startNumber = mountRequest.MountParameters.StartNumber.NetworkToHostOrder();
          // The agent is found through an active rollback job that lists this volume; with no such
          // job the mount fails.
          var agentInfo = GetClientForAgentContainingVolumeWithId(volumeImage.DriverVolumeId);
          if (agentInfo == null)
          {
            throw new ArgumentException(ReplayEngineLocalization.AgentClientWasNotFound);
          }

          IAgent agent;
          AgentSummaryMetadata agentSummaryMetadata = null;
          // Cached summary metadata is preferred. Only when the agent is unknown or has nothing
          // cached is the metadata fetched from the agent client, with new credentials and no
          // cancellation.
          if (AgentsProvider.AllAgents.TryGetValue(agentInfo.Item1, out agent))
          {
            agentSummaryMetadata = agent.GetCachedSummaryMetadata();
          }
          
          if (agentSummaryMetadata == null)
          {
            _logger.Debug("Cannot get cached metadata, trying to collect it now for agent id = {0}", agentInfo.Item1);
            agentSummaryMetadata = agentInfo.Item2.GetCurrentSummaryMetadata(new MetadataCredentials(), CancellationToken.None);
            _logger.Debug("Collecting metadata is finished for agent id = {0}", agentInfo.Item1);
          }

          var volumes = agentSummaryMetadata.Volumes;
          // Single throws unless exactly one volume in the metadata has this driver id.
          var driverVolume = volumes.Single(
            x =>
            x.DriverId == volumeImage.DriverVolumeId);

          // Delta rollback starts from the agent volume's previous epoch, and reading Value throws
          // if it has none; roll forward starts from the image's own epoch. When both flags are
          // set, delta rollback wins.
          uint epochStart = 0;
          if (deltaRollback)
          {
            epochStart = driverVolume.PreviousEpochNumber.Value;
          }
          else if (rollForward)
          {
            epochStart = volumeImage.EpochNumber;
          }

          newMount.ReadOnlyMount = volumeImage.MountReadOnlyPartially(
            startNumber,
            epochStart,
            mountFlags: mountRequestFlags);
        }
        else
        {
          newMount.ReadOnlyMount = volumeImage.MountReadOnly(includePreviousWrites: requestedPrevious, mountFlags: mountRequestFlags);
        }
      }

      _logger.Debug(
        "Mounted volume image '{0}' {1}",
        volumeImage.DisplayName,
        (wantsWritable ? "writable" : requestedPrevious ? "read-only with previous writes" : "read-only"));

      // Registers ClearMounts as the action the holder uses to free its mounts.
      newMount.SetFreeMountAction(ClearMounts);

      return newMount;
    }

    /// <summary>
    /// Finishes a mount with an empty success response. It then readies the socket for data
    /// transfer with a 256 KiB receive buffer and a read timeout of TimeSpan.MaxValue, so an idle
    /// mounted connection is not timed out.
    /// </summary>
    private void SendPostMountResponse()
    {
      SendResponseHeader(null);

      WriteDataStructure(default(EmptyMessage));

      Socket.RecieveBufferSize = 256 * 1024;

      Socket.ReadTimeout = TimeSpan.MaxValue;
    }

    /// <summary>
    /// Scans active rollback jobs for a non-cleanup volume or disk entry with this driver volume
    /// id. It returns the first matching job's agent id and client, or null if none match. Volumes
    /// are checked before disks within each job, and a job with two matching entries of one kind
    /// makes SingleOrDefault throw.
    /// </summary>
    private Tuple<Guid, IAgentClient> GetClientForAgentContainingVolumeWithId(Guid volumeId)
    {
      Tuple<Guid, IAgentClient> rollbackClient = null;

      var activeJobs = BackgroundJobsProvider.GetActiveJobs<IRollbackJob>();
      foreach (var activeJob in activeJobs)
      {
        var startRollbackRequest = activeJob.StartRollbackRequest;
        if (startRollbackRequest != null)
        {
          var rolledBackVolume = startRollbackRequest.Volumes.SingleOrDefault(
            vol => !vol.Flags.HasFlag(RollbackFlags.CleanupJob)
             && vol.DriverVolumeId == volumeId);

          if (rolledBackVolume != null)
          {
            rollbackClient = new Tuple<Guid, IAgentClient>(activeJob.CurrentAgentId, activeJob.AgentClient);
            break;
          }

          var rolledBackDisk = startRollbackRequest.Disks.SingleOrDefault(
            x => !x.Flags.HasFlag(RollbackFlags.CleanupJob)
                 && x.DriverVolumeId == volumeId);

          if (rolledBackDisk != null)
          {
            rollbackClient = new Tuple<Guid, IAgentClient>(activeJob.CurrentAgentId, activeJob.AgentClient);
            break;
          }
        }
      }

      return rollbackClient;
    }

    /// <summary>
    /// Refuses a WritablePrevious mount while the image is mounted writable; every other flag
    /// combination passes this check.
    /// </summary>
    private static void CheckIfVolumeImageMountedWritable(
      IVolumeImage volumeImage,
      MountFlags mountRequestFlags)
    {
      if (volumeImage.MountedWritable)
      {
        if (mountRequestFlags.HasFlag(MountFlags.WritablePrevious))
        {
          var errorMessage = SafeFormatter.Format(
            ReplayEngineLocalization.Culture,
            ReplayEngineLocalization.CannotMountVolumeImageWithPreviousWritesWhichIsMountedWritable,
            volumeImage.DisplayName);

          throw new InvalidOperationException(errorMessage);
        }
      }
    }

    /// <summary>
    /// Writes a protocol header with Type in network order and Status in host order, both holding
    /// the error code. The code is 0 on success, the native code for a Win32Exception (e.g. 5 stays
    /// 5), and otherwise the exception's HRESULT. On error an empty message body follows the
    /// header.
    /// </summary>
    private void SendResponseHeader(Exception exception)
    {
      var exceptionType = 0u;

      if (exception != null)
      {
        var win32Exception = exception as Win32Exception;
        if (win32Exception != null)
        {
          exceptionType = (uint)win32Exception.NativeErrorCode;
        }
        else
        {
          exceptionType = (uint)Marshal.GetHRForException(exception);
        }
      }

      // Magic number and version 0.4 are converted to network order, as in every header built
      // here.
      var responseHeader =
        new ReplayMessageHeader
          {
            MagicNumber = 0xcdf11e5bu.HostToNetworkOrder(),
            MajorVersion = ((ushort)0).HostToNetworkOrder(),
            MinorVersion = ((ushort)4).HostToNetworkOrder(),
            Type = exceptionType.HostToNetworkOrder(),
            Status = exceptionType
          };

      WriteDataStructure(responseHeader);

      if (exception != null)
      {
        WriteDataStructure(default(EmptyMessage));
      }
    }

    /// <summary>
    /// Runs the SSPI handshake, creating the server first so that AuthenticatedUser is available
    /// afterwards. The callbacks exchange tokens, marking each outgoing token with status 1 while
    /// more rounds follow and with 2 on the final one. A failure sends status 3 with no payload and
    /// rethrows, so the initialization task faults.
    /// </summary>
    private void AuthenticateConnection()
    {
      _sspiServer = SspiFactory.CreateServer();

      try
      {
        _sspiServer.Authenticate(
          (done, response) => SendAuthenticationResponse(done ? (byte)2 : (byte)1, response),
          () => ReceiveAuthenticationRequest());

        _logger.Debug(
          "Authenticated remote user '{0}' with authentication type '{1}'",
          _sspiServer.AuthenticatedUser.Identity.Name,
          _sspiServer.AuthenticatedUser.Identity.AuthenticationType);
      }
      catch (Exception exception)
      {
        _logger.ErrorException(exception, "Authentication failed");

        SendAuthenticationResponse(3, null);

        throw;
      }
    }

    /// <summary>
    /// Reads one client token: an Authenticate structure whose Command must be 201 and whose
    /// Length, converted from network order, may not exceed the allocator's buffer size, followed
    /// by exactly Length bytes. For example, with a 65536-byte buffer size a Length of 70000 is
    /// rejected before any payload is read.
    /// </summary>
    private byte[] ReceiveAuthenticationRequest()
    {
      var authenticate = ReadDataStructure<Authenticate>();

      var authSize = authenticate.Length.NetworkToHostOrder();
      var command = authenticate.Command.NetworkToHostOrder();
      if (command != 201)
      {
        _logger.Error("Received invalid command 0x{0:x} in authenticate request", command);

        throw new InvalidOperationException(ReplayEngineLocalization.InvalidCommandReceived);
      }

      if (authSize > Allocator.BufferSize)
      {
        _logger.Error(
          "Received authenticate request with 0x{0:x}-byte payload, but max buffer size is 0x{1:x} bytes",
          authSize,
          Allocator.BufferSize);

        throw new InvalidOperationException(ReplayEngineLocalization.AuthenticationRequestExceeds);
      }

      var payload = new byte[(int)authSize];

      ReceiveExactly(payload, (int)authSize);

      return payload;
    }

    /// <summary>
    /// Length counts the status byte plus the token, e.g. 101 for a 100-byte token; the header, the
    /// status byte and then the token are sent, the token only when present.
    /// </summary>
    private void SendAuthenticationResponse(byte authenticationStatus, byte[] responsePayload)
    {
      var authenticate = new Authenticate
                           {
                             Magic = 0x0,
                             Version = 0x0,
                             Command = ((ushort)201).HostToNetworkOrder(),
                             Length = ((uint)(1 + (responsePayload != null ? responsePayload.Length : 0))).HostToNetworkOrder()
                           };

      WriteDataStructure(authenticate);

      Socket.Send(new[] { authenticationStatus });

      if (responsePayload != null)
      {
        Socket.Send(responsePayload);
      }
    }

    /// <summary>
    /// Frees a holder's mounts. The writable mount is flushed and dropped first, with flush errors
    /// logged and ignored. The read-only mount is disposed in finally regardless. For writable
    /// mounts both references name one object, so the dispose comes after the flush.
    /// </summary>
    [SuppressMessage(
      "Microsoft.Design",
      "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "There is no difference what exception will be rise, it should be ignored.")]
    private static void ClearMounts(MountHolder mount)
    {
      try
      {
        if (mount.WritableMount != null)
        {
          mount.WritableMount.Flush();
          mount.WritableMount = null;
        }
      }
      catch (Exception exception)
      {
        _logger.ErrorException(exception, "Failed to flush writable mount.");
      }
      finally
      {
        if (mount.ReadOnlyMount != null)
        {
          mount.ReadOnlyMount.Dispose();
          mount.ReadOnlyMount = null;
        }
      }
    }

    /// <summary>
    /// CompareExchange swaps in null only if _mount still holds the value read and returns what was
    /// there. Of two concurrent callers, only one therefore gets the holder to dispose. The
    /// modified-block cursor is reset in finally either way, so the next SendModifiedBlocks
    /// rebuilds its bitmap.
    /// </summary>
    private void TearDownMounts()
    {
      try
      {
        var mount = Interlocked.CompareExchange(ref _mount, null, _mount);

        // Holders without a read-only mount, such as the one made in the constructor, are only
        // logged.
        if (mount != null
            && mount.ReadOnlyMount != null)
        {
          _logger.Debug("Disposing {0}", mount.ReadOnlyMount.VolumeImage.DisplayName);

          mount.Dispose();
        }
        else
        {
          _logger.Trace("Volume has been already dismounted or has not been initialized yet");
        }
      }
      finally
      {
        _modifiedBlocksEnumerator = null;

        _modifiedBlocksBitmap = null;
      }
    }

    /// <summary>
    /// Copies sector size, sectors per track and tracks per cylinder of the disk holding the volume
    /// into the legacy header and derives the cylinder count. If no disk lists the volume, the
    /// header is left unchanged. Missing geometry throws NotSupportedException, which the metadata
    /// handler logs and ignores.
    /// </summary>
    [SuppressMessage(
      "Microsoft.Naming",
      "CA2204:Literals should be spelled correctly",
      MessageId = "AAVdisk",
      Justification = "What? This is our famous driver!")]
    private static void FillDiskGeometryInformation(LegacyFileHeader legacyHeader, VolumeImageHeader volumeImageHeader)
    {
      var volumeName = volumeImageHeader.Name.GuidName;
      var disk = volumeImageHeader.Metadata.Disks.FirstOrDefault(
        d => d.VolumeNames.Any(v => v.GuidName == volumeName));
      if (disk != null)
      {
        var volume = volumeImageHeader.Metadata.Volumes.Single(v => v.Name.GuidName == volumeName);

        // Requires all three geometry values to be non-zero, which also rules out division by zero
        // below.
        if (!(disk.BytesPerSector > 0 && disk.SectorsPerTrack > 0)
            || disk.TracksPerCylinder == 0)
        {
          throw new NotSupportedException(
            string.Format(
              CultureInfo.InvariantCulture,
              "Volume image '{0}' was taken from agent which does not collect extended disk metadata. Thus, AAVdisk driver will not be provided with correct disk geometry and may work incorrectly",
              volumeImageHeader.DisplayName));
        }

        legacyHeader.DiskGeometry.BytesPerSector = disk.BytesPerSector;
        legacyHeader.DiskGeometry.SectorsPerTrack = disk.SectorsPerTrack;
        legacyHeader.DiskGeometry.TracksPerCylinder = disk.TracksPerCylinder;
        // Integer division rounds down, e.g. 1056964608 bytes / 512 / 63 / 255 = 128 cylinders.
        legacyHeader.DiskGeometry.Cylinders = volume.FormattedCapacity / disk.BytesPerSector / disk.SectorsPerTrack / disk.TracksPerCylinder;
      }
    }

    /// <summary>
    /// Handles a read of exactly one PackedBootSector at offset 0 with a synthesized boot sector
    /// instead of image data. This applies when the volume's data source type is WindowsSystem, or
    /// its disk is known and its file system is none of NTFS, FAT32, FAT or Unknown. The sector
    /// carries the OEM id "ReFS    " and the disk geometry; without full geometry the method
    /// returns false and the normal read proceeds.
    /// </summary>
    private bool TryHandleReadBootSectorOnSpecificFileSystems(ReadOrWrite request, VolumeImageHeader volumeImageHeader)
    {
      if (request.ByteOffset == 0
          && request.ByteLength == Marshal.SizeOf(typeof(PackedBootSector)))
      {
        var volumeName = volumeImageHeader.Name;

        var disk = volumeImageHeader.Metadata.Disks.FirstOrDefault(
          d => d.VolumeNames.Any(v => v.GuidName == volumeName.GuidName));

        // Single throws if the metadata has no entry for this volume; the caller turns that into a
        // faulted task.
        var volume = volumeImageHeader.Metadata.Volumes.Single(v => v.Name.GuidName == volumeName.GuidName);

        if (volumeName.GetDataSourceType() == DataSourceType.WindowsSystem
            || (disk != null
            && volume.FileSystem != FileSystemType.NTFS
            && volume.FileSystem != FileSystemType.FAT32
            && volume.FileSystem != FileSystemType.FAT
            && volume.FileSystem != FileSystemType.Unknown))
        {
          _logger.Warn("Volume '{0}' has file system '{1}'. We will use our hack to provide driver with volume geometry", volume.Name, volume.FileSystem);

          if (disk == null
            || !(disk.BytesPerSector > 0 && disk.SectorsPerTrack > 0)
            || disk.TracksPerCylinder == 0)
          {
            _logger.Warn("We have no full volume metadata, so our hack will be skipped");

            return false;
          }

          var asciiEncoding = new ASCIIEncoding();
          var oem = asciiEncoding.GetBytes("ReFS    ");

          // SectorCount is the formatted capacity in sectors, e.g. 10737418240 bytes at 512 bytes
          // per sector gives 20971520.
          var bootSector = new PackedBootSector
          {
            Oem = oem,
            BytesPerSector = (ushort)disk.BytesPerSector,
            SectorsPerTrack = (ushort)disk.SectorsPerTrack,
            Heads = (ushort)disk.TracksPerCylinder,
            SectorCount = volume.FormattedCapacity / disk.BytesPerSector
          };

          // Written as raw read data with no response header, like the ordinary read path.
          WriteDataStructure(bootSector);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Skips the check when nothing is mounted or the mount is a cloud mount. Otherwise it
    /// validates the mounted image's repository and, on failure, sends an error header with the
    /// exception's code before rethrowing.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I catch what I want!")]
    private void ThrowIfRepositoryUnavailable()
    {
      var mount = _mount.ReadOnlyMount;

      if (mount == null || _mount.MountFlags.IsCloudMount())
      {
        return;
      }

      try
      {
        RepositoryStateChecker.ValidateRepositoryAvailable(MountedImage.RepositoryId);
      }
      catch (Exception exception)
      {
        SendResponseHeader(exception);

        throw;
      }
    }
  }
}
