/*
 * Request id, error status and error index shared by requests and responses.
 */
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpRequestOrResponse : ISnmpMessage
	{
		int Id { get; }

		SnmpError ErrorStatus { get; }

		int ErrorIndex { get; }
	}
}
