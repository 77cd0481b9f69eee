/*
 * Carries one parsed SNMP request and the endpoint it came from, which the agent uses as the reply
 * address.
 */
using System;
using System.Net;
using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp
{
	public sealed class SnmpRequestReceivedEventArgs : EventArgs
	{
		private readonly ISnmpRequest _message;
		private readonly IPEndPoint _sender;

		public SnmpRequestReceivedEventArgs(IPEndPoint sender, ISnmpRequest message)
		{
			_sender = sender;
			_message = message;
		}

		public ISnmpRequest Message => _message;

		public IPEndPoint Sender => _sender;
	}
}
