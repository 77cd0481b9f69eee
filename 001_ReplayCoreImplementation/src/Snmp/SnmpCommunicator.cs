/*
 * Receives and sends SNMP datagrams over UDP. StartListening binds an exclusive socket and runs
 * Listen on a background task. Listen copies each datagram and hands it to its own task, where
 * HandleIncomingMessage parses it and raises MessageReceived once per parsed request. Start, stop,
 * dispose and the receive loop share the _isStarted flag, and the loop runs until it reads 0.
 * Replies and traps go out through a separate UdpClient, not the listening socket.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Messages;
using Replay.Core.Implementation.Snmp.Parser;
using Replay.Logging;

namespace Replay.Core.Implementation.Snmp
{
	public class SnmpCommunicator : ISnmpCommunicator, IDisposable
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private const int ErrorConnectionReset = 10054;
		private const int ErrorAddressInUse = 10048;
		private readonly ISnmpMessageParser _snmpMessageParser;
		private readonly UdpClient _udpClient;
		private Socket _socket;
		private int _bufferSize;
		private bool _disposed;
		/// <summary>
		/// 0 when stopped and 1 when listening. It is a long so the receive loop can read it with
		/// Interlocked.Read.
		/// </summary>
		private long _isStarted = 0;

		public SnmpCommunicator(ISnmpMessageParser snmpMessageParser)
		{
			_snmpMessageParser = snmpMessageParser;
			_udpClient = new UdpClient();
		}

		~SnmpCommunicator()
		{
			Dispose(false);
		}

		public event EventHandler<SnmpRequestReceivedEventArgs> MessageReceived;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It must not be disposed here since it is used in a permanently running parallel task")]
		public void StartListening(int port)
		{
			if (_disposed) throw new ObjectDisposedException(GetType().FullName);

			// already started
			if (Interlocked.CompareExchange(ref _isStarted, 1, 0) == 1) return;

			_logger.Info("Starting incoming SNMP message listener on port {0}", port);
			var localEndPoint = new IPEndPoint(IPAddress.Any, port);
			_socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
			{
				// no other program can listen on the same port while this is running
				ExclusiveAddressUse = true,
			};

			try
			{
				_socket.Bind(localEndPoint);
			}
			catch (SocketException exception)
			{
				// Clearing the flag lets a later StartListening call try again after a failed
				// bind.
				Interlocked.Exchange(ref _isStarted, 0);
				if (exception.ErrorCode == ErrorAddressInUse)
				{
					_logger.Error("Port {0} is already in use", port);
				}
				else
				{
					_logger.ErrorException(exception, "Failed to start SNMP communicator");
				}

				_socket.Dispose();
				_socket = null;
				throw;
			}

			// Listen allocates its receive buffer with this size.
			_bufferSize = _socket.ReceiveBufferSize;
			Task.Factory.StartNew(Listen);
		}

		public void StopListening()
		{
			if (_disposed) throw new ObjectDisposedException(GetType().FullName);

			// Only the caller that changes the flag from 1 to 0 closes the socket, and repeated
			// calls return early.
			if (Interlocked.CompareExchange(ref _isStarted, 0, 1) != 1) return;

			_logger.Info("Stopping SNMP listener");
			_socket.Close();
			_socket = null;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This must never fail")]
		public void Send(ISnmpMessage message, IPEndPoint receiver)
		{
			// Any send failure is logged and swallowed, so callers never see an exception from
			// Send.
			try
			{
				_logger.Trace("Sending message: {0}", message);
				var raw = message.Binary.ToArray();
				_logger.Trace("Sending raw data: {0}", BytesToString(raw));
				_udpClient.Send(raw, raw.Length, receiver);
			}
			catch (Exception e)
			{
				_logger.ErrorException(e, "Cannot send SNMP datagram");
			}
		}

		private void Dispose(bool disposing)
		{
			// The finalizer path only marks the object disposed, while the socket and the client
			// are released only from Dispose().
			if (_disposed) return;

			if (disposing)
			{
				_isStarted = 0;
				if (_socket != null)
				{
					_socket.Close();
					_socket.Dispose();
					_socket = null;
				}

				_udpClient.Close();
			}

			_disposed = true;
		}

		private void Listen()
		{
			var rcvBuffer = new byte[_bufferSize];

			// The flag is read again after each datagram or socket error, so the loop ends once
			// StopListening or Dispose sets it to 0.
			while (Interlocked.Read(ref _isStarted) == 1)
			{
				try
				{
					EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
					var len = _socket.ReceiveFrom(rcvBuffer, ref remoteEndPoint);
					// The bytes are copied because the next ReceiveFrom reuses rcvBuffer while the
					// handler task may still be reading them.
					var rawData = rcvBuffer.Take(len).ToArray();

					Task.Factory.StartNew(() => HandleIncomingMessage(rawData, (IPEndPoint)remoteEndPoint));
				}
				catch (SocketException exception)
				{
					// ignore connection reset errors
					if (exception.ErrorCode == ErrorConnectionReset)
					{
						// Connection-reset errors are skipped without logging, and the loop keeps
						// receiving.
						continue;
					}

					_logger.ErrorException(exception, "Exception: {0}");
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This must never fail")]
		private void HandleIncomingMessage(byte[] bytes, IPEndPoint sender)
		{
			_logger.Trace("SNMP incoming data received from {0}: {1}", sender, BytesToString(bytes));
			try
			{
				var requests = _snmpMessageParser.ParseMessages(bytes);
				foreach (var request in requests)
				{
					_logger.Trace("SNMP incoming request received: {0}", request);
					// Copying the delegate to a local keeps it from becoming null between the
					// check and the call if the last handler unsubscribes.
					var eventHandler = MessageReceived;
					if (eventHandler == null) continue;

					var args = new SnmpRequestReceivedEventArgs(sender, request);
					// A handler failure is logged per request, so the remaining requests parsed
					// from the same datagram are still delivered.
					try
					{
						eventHandler(this, args);
					}
					catch (Exception e)
					{
						_logger.ErrorException(e, "Failed to handle the message");
					}
				}
			}
			catch (Exception e)
			{
				// A parse failure is logged and drops the whole datagram.
				_logger.ErrorException(e, "Failed to parse the incoming data");
			}
		}

		public static string BytesToString(byte[] rawData)
		{
			// For example, the bytes 0x30 and 0x0A become "30 0A".
			return string.Join(" ", rawData.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
		}
	}
}
