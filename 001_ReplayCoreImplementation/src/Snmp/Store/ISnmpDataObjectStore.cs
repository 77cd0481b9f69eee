/*
 * Looks up SNMP values by object identifier, or the next entry after one for walks, and
 * EnterReader and ExitReader bracket reads.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
namespace Replay.Core.Implementation.Snmp.Store
{
	public interface ISnmpDataObjectStore
	{

		ISnmpDataObject GetValue(SnmpObjectIdentifier id);

		KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> GetNext(SnmpObjectIdentifier id);

		void EnterReader();
		void ExitReader();
	}

}
