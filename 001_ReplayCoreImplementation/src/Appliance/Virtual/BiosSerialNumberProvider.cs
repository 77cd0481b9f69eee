/*
 * Supplies the virtual appliance identifier as the BIOS serial number. Each call takes a fresh WMI
 * wrapper from the factory, which must also implement IWmiEnvironment or the cast throws.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Appliance.Virtual;

namespace Replay.Core.Implementation.Appliance.Virtual
{
	public class BiosSerialNumberProvider : IVirtualApplianceIdentifierProvider
	{
		private readonly IWmiWrapperFactory _wmiWrapperFactory;

		public BiosSerialNumberProvider(IWmiWrapperFactory wmiWrapperFactory)
		{
			_wmiWrapperFactory = wmiWrapperFactory;
		}

		public virtual string GetVirtualApplianceId()
		{
			var wmi = _wmiWrapperFactory.Create();
			var serialNumber = ((IWmiEnvironment)wmi).GetBiosSerialNumber();
			return serialNumber;
		}
	}
}
