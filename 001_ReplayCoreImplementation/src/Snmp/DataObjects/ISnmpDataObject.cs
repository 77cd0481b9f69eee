/*
 * Any SNMP value that can render itself as an encoded byte sequence.
 */
using System.Collections.Generic;

namespace Replay.Core.Implementation.Snmp.DataObjects
{
	public interface ISnmpDataObject
	{
		IEnumerable<byte> Binary { get; }
	}
}
