/*
 * Double-dispatch target with one handler per request kind, Get and GetNext.
 */
namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpRequestVisitor<out T>
	{
		T HandleGet(ISnmpRequestGet request);
		T HandleGetNext(ISnmpRequestGetNext request);
	}
}
