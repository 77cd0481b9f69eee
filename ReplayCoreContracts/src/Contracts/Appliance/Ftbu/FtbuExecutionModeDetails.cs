using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// The mode of the first-time setup and the volumes that decide it.
    /// </summary>
    [DataContract(Name = "ftbuExecutionModeDetails", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FtbuExecutionModeDetails
    {
        [DataMember(Name = "ftbuMode")]
        public FtbuMode FtbuMode { get; set; }

        [DataMember(Name = "isRepositoryVolumeDetected")]
        public bool IsRepositoryVolumeDetected { get; set; }

        [DataMember(Name = "isVirtualStandbyVolumeDetected")]
        public bool IsVirtualStandbyVolumeDetected { get; set; }
    }
}
