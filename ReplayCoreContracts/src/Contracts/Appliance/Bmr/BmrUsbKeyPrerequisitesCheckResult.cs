using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// Whether a recovery USB key can be created: the recovery content that is missing, the USB
    /// disks large enough, and the size they need.
    /// </summary>
    [DataContract(Name = "bmrUsbKeyPrerequisitesCheckResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BmrUsbKeyPrerequisitesCheckResult
    {
        public BmrUsbKeyPrerequisitesCheckResult()
        {
            RequiredComponents = new List<BmrContent>();
            ValidUsbTargets = new UsbTargetCollection();
        }

        [DataMember(Name = "checkSuccess")]
        public bool CheckSuccess { get; set; }

        [DataMember(Name = "requiredComponents")]
        public List<BmrContent> RequiredComponents { get; set; }

        [DataMember(Name = "validUsbTargets")]
        public UsbTargetCollection ValidUsbTargets { get; set; }

        [DataMember(Name = "minimalRequiredSizeInBytes")]
        public long MinimalRequiredSizeInBytes { get; set; }
    }
}
