using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    /// <summary>
    /// The settings of the physical appliance service (none of its own yet).
    /// </summary>
    [DataContract(Name = "physicalApplianceServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceServiceConfiguration
    {
    }
}
