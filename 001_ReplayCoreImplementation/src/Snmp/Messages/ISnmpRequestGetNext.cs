/*
 * Marks an SNMP request as a GET-NEXT; it adds no members.
 */
namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpRequestGetNext : ISnmpRequest
	{
	}
}
