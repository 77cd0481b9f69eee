/*
 * Builds a request for a community and PDU type, tagged with a message id and listing the object
 * identifiers to query.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpMessageFactory
	{
		ISnmpRequest CreateGetRequest(SnmpOctetString community, SnmpPduType pduType,
			int messageId, IEnumerable<SnmpObjectIdentifier> variables);
	}
}
