/*
 * Marks an SNMP request as a GET; it adds no members.
 */
namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpRequestGet : ISnmpRequest
	{
	}
}
