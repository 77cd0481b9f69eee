using System;
using Replay.Core.Implementation.Snmp.DataObjects;

namespace Replay.Core.Implementation.Snmp.Store
{
	/// <summary>
	/// Gives the current value of an SNMP object, read when asked.
	/// </summary>
	public class SnmpDataObjectProvider : ISnmpDataObjectProvider
	{
		private readonly Func<ISnmpDataObject> _valueGetter;

		public SnmpDataObjectProvider(Func<ISnmpDataObject> valueGetter)
		{
			_valueGetter = valueGetter;
		}

		public ISnmpDataObject Value
		{
			get { return _valueGetter(); }
		}
	}
}
