using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.FileSearch
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class FileSearchNotSupportedFileSystemDetailsInfo : FileSearchDetailsInfo
    {
        public FileSearchNotSupportedFileSystemDetailsInfo()
        {
        }

        /// <summary>
        /// Details naming the volumes whose file system the Core may not read, separated by commas.
        /// </summary>
        public FileSearchNotSupportedFileSystemDetailsInfo(Guid searchId, string volumeNames)
            : base(searchId)
        {
            VolumeNames = volumeNames;
        }

        [DataMember]
        public string VolumeNames { get; set; }
    }
}
