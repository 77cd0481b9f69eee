using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Virtual
{
    /// <summary>
    /// The estimate of a repository's capacity on a virtual appliance, in one storage location of
    /// the hypervisor.
    /// </summary>
    [DataContract(Name = "virtualApplianceEstimateRepositoryCapacityRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceEstimateRepositoryCapacityRequest : EstimateRepositoryCapacityRequestBase
    {
        [DataMember(Name = "storageLocationId")]
        public Guid StorageLocationId { get; set; }
    }
}
