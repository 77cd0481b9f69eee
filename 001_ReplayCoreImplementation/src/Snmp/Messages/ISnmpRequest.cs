/*
 * A request that lists the object identifiers it asks for.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;

namespace Replay.Core.Implementation.Snmp.Messages
{
	public interface ISnmpRequest : ISnmpRequestOrResponse
	{
		IEnumerable<SnmpObjectIdentifier> Variables { get; }

		/// <summary>
		/// Dispatches to the visitor's handler that matches this request's kind.
		/// </summary>
		T AcceptVisitor<T>(ISnmpRequestVisitor<T> visitor);
	}
}
