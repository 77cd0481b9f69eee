/*
 * Accepts TCP connections and keeps one handler for each connection. Initialize must supply the
 * handler factory before StartListening. Each listener gets its own background accept thread,
 * which wraps every accepted socket in a TcpSocket, lets ConfigureSocket adjust it, asks the
 * factory for a handler, and tracks that handler in a concurrent set until its Completion task
 * ends. The listener and Endpoint change only under _sync. StopListening stops the listener,
 * cancels the token that every handler of that listening period was given, then disposes each
 * tracked handler; a later StartListening swaps in a fresh token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Sockets;
using Replay.Logging;

namespace Replay.Common.Implementation.Sockets
{
    /// <summary>
    /// A TCP server: accepts on a worker thread, gives each connection to the factory's handler
    /// and keeps the handler until its Completion ends. Stopping cancels the token the handlers
    /// got and disposes them.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Dispose(bool) is the extension point")]
    public class SocketServer : ISocketServer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _sync = new object();
        /// <summary>
        /// Used as a concurrent set, with a byte value that is always 0. The accept thread adds to
        /// it, and completion continuations and StopListening remove from it, all without taking
        /// _sync.
        /// </summary>
        private readonly ConcurrentDictionary<ISocketConnectionHandler, byte> _handlers = new ConcurrentDictionary<ISocketConnectionHandler, byte>();
        private ISocketConnectionHandlerFactory _factory;
        private TcpListener _listener;
        /// <summary>
        /// The token each handler receives from the factory. StopListening cancels it, and
        /// StartListening replaces it once it is cancelled.
        /// </summary>
        private CancellationTokenSource _connectionsCancellation = new CancellationTokenSource();
        private bool _disposed;

        public IPEndPoint Endpoint { get; private set; }

        /// <summary>The handlers of the connections open now.</summary>
        protected IEnumerable<ISocketConnectionHandler> Handlers => _handlers.Keys.ToList();

        /// <summary>
        /// Takes no lock and checks only for null; StartListening throws InvalidOperationException
        /// until this has run.
        /// </summary>
        public void Initialize(ISocketConnectionHandlerFactory connectionHandlerFactory)
        {
            _factory = connectionHandlerFactory ?? throw new ArgumentNullException(nameof(connectionHandlerFactory));
        }

        public void StartListening(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                if (_factory == null)
                {
                    throw new InvalidOperationException("The socket server is not initialized with a connection handler factory.");
                }

                if (_listener != null)
                {
                    throw new InvalidOperationException("The socket server listens already.");
                }

                // After a stop this source is already cancelled, so reusing it would give every
                // new handler a token that is cancelled from the start.
                if (_connectionsCancellation.IsCancellationRequested)
                {
                    _connectionsCancellation.Dispose();
                    _connectionsCancellation = new CancellationTokenSource();
                }

                StartListener(endPoint);
            }
        }

        public void StopListening()
        {
            lock (_sync)
            {
                StopListener();
                _connectionsCancellation.Cancel();
            }

            // Handlers are disposed after the lock is released, over a snapshot of the keys, since
            // Forget removes entries from the set while this loop runs.
            foreach (var handler in _handlers.Keys.ToList())
            {
                DisposeHandler(handler);
            }
        }

        /// <summary>
        /// Keeps the open connections and their token; only the listener moves. If the new endpoint
        /// cannot be bound, the old listener is already stopped and the server is left not
        /// listening. No disposal or factory check is made here.
        /// </summary>
        public void ChangeListeningEndPoint(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            lock (_sync)
            {
                StopListener();
                StartListener(endPoint);
            }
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

            // Stops listening and disposes every handler before marking the server disposed;
            // afterwards StartListening throws ObjectDisposedException and a second Dispose does
            // nothing.
            StopListening();
            _disposed = true;
            _connectionsCancellation.Dispose();
        }

        /// <summary>Called for each accepted connection once its handler exists.</summary>
        protected virtual void OnConnectionCreated(ISocketConnectionHandler handler)
        {
        }

        /// <summary>Called once for each connection whose handler has ended.</summary>
        protected virtual void OnConnectionClosed(ISocketConnectionHandler handler)
        {
        }

        /// <summary>Settings for every accepted socket before its handler is made.</summary>
        protected virtual void ConfigureSocket(ISocket socket)
        {
        }

        private void StartListener(IPEndPoint endPoint)
        {
            var listener = new TcpListener(endPoint);
            listener.Start();
            _listener = listener;
            // Read back from the listener, so a requested port 0 shows up here as the port the
            // system actually bound.
            Endpoint = (IPEndPoint)listener.LocalEndpoint;
            var token = _connectionsCancellation.Token;
            // The thread captures this listener and token rather than the fields, so after a
            // restart the old loop still ends on its own stopped listener. As a background thread
            // it does not keep the process alive.
            var thread = new Thread(() => AcceptLoop(listener, token)) { IsBackground = true, Name = "Socket server " + Endpoint };
            thread.Start();
            _logger.Debug("Listening on {0}", Endpoint);
        }

        private void StopListener()
        {
            if (_listener == null)
            {
                return;
            }

            _logger.Debug("Stopping listening on {0}", Endpoint);
            // Makes the pending AcceptSocket on the accept thread throw, which ends that loop.
            _listener.Stop();
            _listener = null;
            Endpoint = null;
        }

        /// <summary>
        /// Runs until its listener stops. A failure while setting up one connection is logged, that
        /// raw socket is closed, and accepting goes on.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "One bad connection must not stop the server")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The handler owns the socket")]
        private void AcceptLoop(TcpListener listener, CancellationToken token)
        {
            while (true)
            {
                Socket accepted;
                try
                {
                    accepted = listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    // Stop() makes the pending accept fail: the listener is done.
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                try
                {
                    var socket = new TcpSocket(accepted);
                    ConfigureSocket(socket);
                    var handler = _factory.HandleConnection(token, socket);
                    // A null handler means the factory did not take the connection, so the socket
                    // is closed here and nothing is tracked.
                    if (handler == null)
                    {
                        socket.Close();
                        continue;
                    }

                    // Added before the continuation is attached; a Completion that has already
                    // ended still runs its continuation, so Forget can still find and remove the
                    // handler.
                    _handlers[handler] = 0;
                    OnConnectionCreated(handler);
                    handler.Completion.ContinueWith(_ => Forget(handler), TaskScheduler.Default);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Failed to serve a connection accepted on {0}", listener.LocalEndpoint);
                    try
                    {
                        accepted.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// TryRemove lets only one caller win, so OnConnectionClosed runs once per handler even
        /// when both its Completion continuation and DisposeHandler call this.
        /// </summary>
        private void Forget(ISocketConnectionHandler handler)
        {
            if (_handlers.TryRemove(handler, out _))
            {
                OnConnectionClosed(handler);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Stopping must reach every handler")]
        private void DisposeHandler(ISocketConnectionHandler handler)
        {
            // A handler that throws on Dispose is logged at debug level and still forgotten, so
            // stopping goes on to reach every other handler.
            try
            {
                handler.Dispose();
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to dispose a connection handler");
            }

            Forget(handler);
        }
    }
}
