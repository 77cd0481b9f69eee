/*
 * An SNMP message that carries trap details: enterprise identifier, sender address, generic and
 * specific codes, and a timestamp given as elapsed time.
 */
using System;
using System.Net;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpTrap : ISnmpMessage
	{
		SnmpObjectIdentifier Enterprise { get; }

		IPAddress Sender { get; }

		SnmpGenericTrap GenericCode { get; }

		int SpecificCode { get; }

		TimeSpan Timestamp { get; }
	}
}
