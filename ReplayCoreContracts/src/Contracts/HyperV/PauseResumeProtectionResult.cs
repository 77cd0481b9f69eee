using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// How pausing or resuming the protection of a machine's volumes went, one result per volume.
    /// </summary>
    [DataContract(Name = "pauseResumeProtectionResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PauseResumeProtectionResult
    {
        public PauseResumeProtectionResult()
        {
            ActionOnVolumeResults = new List<ActionOnVolumeResult>();
        }

        [DataMember(Name = "actionOnVolumeResults")]
        public List<ActionOnVolumeResult> ActionOnVolumeResults { get; set; }
    }
}
