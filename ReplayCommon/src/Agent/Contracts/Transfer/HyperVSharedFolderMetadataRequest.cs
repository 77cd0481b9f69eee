using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    /// <summary>
    /// Asks a Hyper-V agent for the driver metadata of a volume whose virtual disk files lie in a shared (SMB) folder.
    /// </summary>
    [DataContract(Namespace = "http://apprecovery.com/agent/api/2013/01")]
    public class HyperVSharedFolderMetadataRequest
    {
        /// <summary>
        /// The GUID name of the volume.
        /// </summary>
        [DataMember]
        public string VolumeName { get; set; }
    }
}
