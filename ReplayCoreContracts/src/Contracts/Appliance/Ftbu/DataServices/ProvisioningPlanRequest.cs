using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Ftbu.DataServices
{
    /// <summary>
    /// A request for a provisioning plan with the caller's choices (the virtual appliance's request names its storage location).
    /// </summary>
    [DataContract(Name = "provisioningPlanRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProvisioningPlanRequest
    {
    }
}
