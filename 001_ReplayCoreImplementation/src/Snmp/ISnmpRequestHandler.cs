using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp
{
	/// <summary>
	/// Answers GET and GET-NEXT requests.
	/// </summary>
	public interface ISnmpRequestHandler : ISnmpRequestVisitor<ISnmpMessage>
	{
	}
}
