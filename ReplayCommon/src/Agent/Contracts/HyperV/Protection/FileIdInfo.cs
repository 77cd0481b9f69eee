using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.Protection
{
    /// <summary>
    /// The identity of a protected virtual disk file on a host's volume: the volume's serial number and the file's id on it.
    /// </summary>
    [DataContract(Name = "fileIdInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileIdInfo
    {
        [DataMember(Name = "volumeSerialNumber", Order = 1)]
        public ulong VolumeSerialNumber { get; set; }

        [DataMember(Name = "fileId", Order = 2)]
        public string FileId { get; set; }
    }
}
