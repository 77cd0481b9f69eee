/*
 * Answers SNMP requests and sends traps. Start subscribes to the communicator's MessageReceived
 * event and opens the port. Each incoming request whose community string matches is turned into a
 * response by the request handler and sent back to its sender. SendTrap builds a trap stamped with
 * the agent's uptime and a source address taken from cached metadata.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Metadata;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp
{
	public class SnmpAgent : ISnmpAgent
	{
		private readonly ISnmpCommunicator _communicator;
		private readonly ISnmpRequestHandler _handler;
		private readonly IMetadataCacheService _metadataCacheService;
		/// <summary>
		/// Set in the constructor, so Uptime counts from construction rather than from Start.
		/// </summary>
		private readonly DateTime _startTime;
		private string _community;

		public SnmpAgent(
			ISnmpCommunicator communicator,
			ISnmpRequestHandler handler,
			IMetadataCacheService metadataCacheService)
		{
			_communicator = communicator;
			_handler = handler;
			_metadataCacheService = metadataCacheService;
			_startTime = DateTime.UtcNow;
		}

		public TimeSpan Uptime => DateTime.UtcNow - _startTime;

		public void Start(int portIncoming, string community)
		{
			// The community is stored before subscribing and listening, so no incoming request is
			// checked against an unset value.
			_community = community;
			_communicator.MessageReceived += OnMessageReceived;
			_communicator.StartListening(portIncoming);
		}

		public void Stop()
		{
			_communicator.MessageReceived -= OnMessageReceived;
			_communicator.StopListening();
		}

		public void SendTrap(SnmpOctetString community, SnmpObjectIdentifier enterprise, SnmpGenericTrap genericCode, int specific, IDictionary<SnmpObjectIdentifier, ISnmpDataObject> variableBindings, IPEndPoint receiver)
		{
			var coreMetadata = _metadataCacheService.GetCoreMetadata();
			// The trap's sender address is the default IPv4 address from the core metadata, and
			// IPAddress.Parse throws if that text is not a valid address.
			var sourceIp = CommonMetadataService.GetDefaultIPv4Address((ICommonMetadata)coreMetadata);
			var sender = IPAddress.Parse(sourceIp.Address);
			var trap = new SnmpTrap(community, enterprise, sender, genericCode, specific, Uptime, variableBindings);
			_communicator.Send(trap, receiver);
		}

		private void OnMessageReceived(object sender, SnmpRequestReceivedEventArgs e)
		{
			// The comparison is ordinal, so case matters, and a request with any other community
			// gets no reply at all.
			if (string.Equals(e.Message.Community.ToString(), _community, StringComparison.Ordinal))
			{
				var response = e.Message.AcceptVisitor(_handler);
				_communicator.Send(response, e.Sender);
			}
		}
	}
}
