using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A volume of a machine as Win32_Volume reports it.
    /// </summary>
    [DataContract(Name = "volumeInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeInfo
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "fileSystem")]
        public FileSystemType FileSystem { get; set; }

        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }

        /// <summary>Whether the volume is mounted for writing (a Linux mount point without "ro").</summary>
        [DataMember(Name = "isWritable")]
        public bool IsWritable { get; set; }
    }
}
