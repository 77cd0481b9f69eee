using System;
using System.Net;
using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp
{
	/// <summary>
	/// Receives SNMP requests on a UDP port and sends messages.
	/// </summary>
	public interface ISnmpCommunicator
	{
		event EventHandler<SnmpRequestReceivedEventArgs> MessageReceived;

		void StartListening(int port);

		void StopListening();

		void Send(ISnmpMessage message, IPEndPoint receiver);
	}
}
