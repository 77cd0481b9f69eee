/*
 * Turns a raw byte buffer into the list of requests it contains.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp.Parser
{
	public interface ISnmpMessageParser
	{
		IList<ISnmpRequest> ParseMessages(byte[] rawData);
	}
}
