/*
 * Reformats the BIOS serial number read by the base provider into a dashed identifier for ESX
 * appliances.
 */
using System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.WmiApi;

namespace Replay.Core.Implementation.Appliance.Virtual.Vmware
{
	public sealed class EsxBiosSerialNumberProvider : BiosSerialNumberProvider
	{
	    public EsxBiosSerialNumberProvider(IWmiWrapperFactory wmiWrapperFactory) : base(wmiWrapperFactory)
	    {
	    }

	    public override string GetVirtualApplianceId()
		{
		    var serialNumber = base.GetVirtualApplianceId();
            // Drops the first seven characters and all spaces, then inserts dashes. Each Insert
            // index counts the dashes already added, so the groups are 8, 4 and 9 characters, then
            // the rest.
            var serialNumberNoSpaces = serialNumber.Substring(7).Replace(" ", String.Empty);
            serialNumberNoSpaces = serialNumberNoSpaces.Insert(8, "-");
            serialNumberNoSpaces = serialNumberNoSpaces.Insert(13, "-");
            serialNumberNoSpaces = serialNumberNoSpaces.Insert(23, "-");
		    return serialNumberNoSpaces;
		}
	}
}
