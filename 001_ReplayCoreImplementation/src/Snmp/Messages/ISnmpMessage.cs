/*
 * Describes an SNMP message by its version, community and PDU type. It also holds variable
 * bindings, each pairing an object identifier with a value, and the message's encoded bytes.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpMessage
	{
		SnmpVersion Version { get; }

		SnmpOctetString Community { get; }

		SnmpPduType PduType { get; }

		IEnumerable<KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> VariableBindings { get; }

		IEnumerable<byte> Binary { get; }
	}
}
