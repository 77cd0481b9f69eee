/*
 * Serializable summary of one volume: its identifier, file system label, total size and remaining
 * size, as IMsftVolume.GetVolumeSummary returns and a partition summary nests it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    [DataContract(Name = "msftVolumeSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MsftVolumeSummary
    {
        [DataMember(Name = "volumeId")]
        public string VolumeId { get; set; }

        [DataMember(Name = "fileSystemLabel")]
        public string FileSystemLabel { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "sizeRemaining")]
        public ulong SizeRemaining { get; set; }
    }
}
