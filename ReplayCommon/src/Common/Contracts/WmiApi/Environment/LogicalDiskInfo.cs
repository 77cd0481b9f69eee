using System.Runtime.Serialization;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A logical disk of a machine as Win32_LogicalDisk reports it.
    /// </summary>
    [DataContract(Name = "logicalDiskInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogicalDiskInfo
    {
        /// <summary>
        /// The drive name as WMI gives it, such as "C:".
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fileSystem")]
        public string FileSystem { get; set; }

        /// <summary>Win32_LogicalDisk.DriveType: removable, local, network, CD.</summary>
        [DataMember(Name = "driveType")]
        public DriveType DriveType { get; set; }

        [DataMember(Name = "mediaType")]
        public MediaType MediaType { get; set; }

        /// <summary>
        /// Size and FreeSpace are in bytes, as Win32_LogicalDisk reports them.
        /// </summary>
        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }
    }
}
