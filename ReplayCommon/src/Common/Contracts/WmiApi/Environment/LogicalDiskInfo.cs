using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A logical disk of a machine as Win32_LogicalDisk reports it.
    /// </summary>
    [DataContract(Name = "logicalDiskInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogicalDiskInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fileSystem")]
        public string FileSystem { get; set; }

        /// <summary>Win32_LogicalDisk.DriveType: 2 removable, 3 local, 4 network, 5 CD.</summary>
        [DataMember(Name = "driveType")]
        public uint DriveType { get; set; }

        [DataMember(Name = "mediaType")]
        public uint MediaType { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }
    }
}
