using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// The drive letter (mount point) that each restored volume had on the source machine, by target volume.
    /// </summary>
    [CollectionDataContract(Name = "driveLetterMappings", ItemName = "mapping", KeyName = "volume", ValueName = "mountPoint", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriveLetterMappingDictionary : Dictionary<VolumeName, string>
    {
    }
}
