using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Physical;

namespace Replay.Core.Contracts.Appliance.Physical
{
    /// <summary>
    /// The estimate of a repository's capacity on a physical appliance: on an enclosure of a RAID controller, at a RAID level.
    /// </summary>
    [DataContract(Name = "physicalApplianceEstimateRepositoryCapacityRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceEstimateRepositoryCapacityRequest : EstimateRepositoryCapacityRequestBase
    {
        [DataMember(Name = "targetControllerId")]
        public string TargetControllerId { get; set; }

        [DataMember(Name = "targetEnclosureId")]
        public string TargetEnclosureId { get; set; }

        [DataMember(Name = "targetRaidType")]
        public RaidType TargetRaidType { get; set; }
    }
}
