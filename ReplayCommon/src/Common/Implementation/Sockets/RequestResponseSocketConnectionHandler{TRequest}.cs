using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Sockets;
using Replay.Logging;

namespace Replay.Common.Implementation.Sockets
{
    /// <summary>
    /// Serves a connection where the peer sends requests that each begin with a fixed-size header
    /// <typeparamref name="TRequest"/>: after <see cref="StartInitializingConnection"/>, reads a
    /// header, lets <see cref="StartHandlingRequest"/> read the rest and answer, and waits for that
    /// before reading the next header. It ends when the peer closes between requests (a normal
    /// end), when the token is cancelled, or when handling fails; then the socket is closed and
    /// <see cref="Completion"/> ends (faulted in the last case).
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Dispose(bool) is the extension point")]
    public abstract class RequestResponseSocketConnectionHandler<TRequest> : ISocketConnectionHandler
        where TRequest : struct
    {
        private readonly TaskCompletionSource<object> _completion = new TaskCompletionSource<object>();
        private CancellationTokenRegistration _cancellationRegistration;
        private int _started;
        private bool _disposed;

        protected RequestResponseSocketConnectionHandler(IBufferAllocator<byte> allocator, CancellationToken cancellationToken, ISocket socket)
        {
            Allocator = allocator;
            CancellationToken = cancellationToken;
            Socket = socket ?? throw new ArgumentNullException(nameof(socket));
        }

        public ISocket Socket { get; }

        public Task Completion => _completion.Task;

        protected IBufferAllocator<byte> Allocator { get; }

        /// <summary>
        /// Completes when the connection has been handled; a handler ends it early (result or cancellation).
        /// </summary>
        protected TaskCompletionSource<object> TaskCompletionSource => _completion;

        protected CancellationToken CancellationToken { get; }

        protected abstract ILogger Logger { get; }

        /// <summary>Starts serving on a worker and returns at once; a second call does nothing.</summary>
        public void StartHandlingConnection()
        {
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            // A blocked receive does not see the token, so cancelling closes the socket under it.
            _cancellationRegistration = CancellationToken.Register(() => Socket.SafeClose());
            Task.Factory.StartNew(HandleConnection, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
            {
                return;
            }

            _disposed = true;
            _cancellationRegistration.Dispose();
            Socket.SafeClose();
            Socket.Dispose();
            _completion.TrySetResult(null);
        }

        /// <summary>Runs once before the first request is read, e.g. for a handshake.</summary>
        protected virtual Task StartInitializingConnection()
        {
            return Task.FromResult<object>(null);
        }

        /// <summary>Handles one request whose header has been read; the next header is read when the task ends.</summary>
        protected abstract Task StartHandlingRequest(TRequest request);

        /// <summary>Reads one structure, byte for byte as laid out in memory.</summary>
        /// <exception cref="SocketClosedException">The peer closed before the whole structure came.</exception>
        protected T ReadDataStructure<T>()
            where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            Socket.ReceiveExactly(bytes, 0, bytes.Length, SocketFlags.None);
            return FromBytes<T>(bytes);
        }

        /// <summary>Reads exactly <paramref name="count"/> bytes into the start of the buffer.</summary>
        /// <exception cref="SocketClosedException">The peer closed before all the bytes came.</exception>
        protected void ReceiveExactly(byte[] buffer, int count)
        {
            Socket.ReceiveExactly(buffer, 0, count, SocketFlags.None);
        }

        /// <summary>Sends one structure (or formatted class), byte for byte as laid out in memory.</summary>
        protected void WriteDataStructure<T>(T value)
        {
            var bytes = ToBytes(value);
            if (Socket.Send(bytes, 0, bytes.Length) != bytes.Length)
            {
                throw new SocketClosedException("The connection was closed while sending.");
            }
        }

        internal static T FromBytes<T>(byte[] bytes)
            where T : struct
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        internal static byte[] ToBytes<T>(T value)
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any failure ends the connection and is given to Completion")]
        private void HandleConnection()
        {
            Exception failure = null;
            try
            {
                StartInitializingConnection().Wait(CancellationToken);

                TRequest request;
                while (!CancellationToken.IsCancellationRequested && TryReadRequest(out request))
                {
                    StartHandlingRequest(request).Wait(CancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                var inner = exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1 ? aggregate.InnerException : exception;
                if (CancellationToken.IsCancellationRequested || _disposed)
                {
                    // Closing the socket to cancel makes the blocked receive fail; that is the end asked for.
                    Logger?.Debug("Connection from {0} ended on cancellation: {1}", Socket.RemoteEndPoint, inner.Message);
                }
                else
                {
                    failure = inner;
                    Logger?.ErrorException(inner, "Connection from {0} failed", Socket.RemoteEndPoint);
                }
            }

            _cancellationRegistration.Dispose();
            Socket.SafeClose();
            if (failure != null)
            {
                _completion.TrySetException(failure);
            }
            else
            {
                _completion.TrySetResult(null);
            }
        }

        /// <summary>False when the peer closed before the first byte of a header: the normal end of a connection.</summary>
        private bool TryReadRequest(out TRequest request)
        {
            var bytes = new byte[Marshal.SizeOf(typeof(TRequest))];
            var first = Socket.Receive(bytes, 0, bytes.Length, SocketFlags.None);
            if (first <= 0)
            {
                request = default(TRequest);
                return false;
            }

            if (first < bytes.Length)
            {
                Socket.ReceiveExactly(bytes, first, bytes.Length - first, SocketFlags.None);
            }

            request = FromBytes<TRequest>(bytes);
            return true;
        }
    }
}
