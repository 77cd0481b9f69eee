/*
 * Carries the size bounds that the first-time setup offers for the repository and the virtual
 * standby volume, plus the limits both must fit within. All sizes are ulong, so none can be
 * negative. Only ApplianceDiskSizeLimitInBytes states its unit in its name. IFtbuApplianceService
 * returns this type for both the default and the custom plan.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Ftbu.DataServices
{
    /// <summary>
    /// The sizes the first-time setup may give the repository and the virtual standby volume.
    /// </summary>
    [DataContract(Name = "provisioningPlan", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProvisioningPlan
    {
        [DataMember(Name = "repositoryMinSize")]
        public ulong RepositoryMinSize { get; set; }

        [DataMember(Name = "virtualStandbyMaxSize")]
        public ulong VirtualStandbyMaxSize { get; set; }

        [DataMember(Name = "isRepositorySizeFixed")]
        public bool IsRepositorySizeFixed { get; set; }

        [DataMember(Name = "applianceDiskSizeLimitInBytes")]
        public ulong ApplianceDiskSizeLimitInBytes { get; set; }

        [DataMember(Name = "maxAvailableForRepositoryAndVirtualStandby")]
        public ulong MaxAvailableForRepositoryAndVirtualStandby { get; set; }
    }
}
