/*
 * Supplies an SNMP value through a single getter.
 */
using Replay.Core.Implementation.Snmp.DataObjects;
namespace Replay.Core.Implementation.Snmp.Store
{
	public interface ISnmpDataObjectProvider
	{
		ISnmpDataObject Value { get; }
	}

}
