using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// Asks the agent to make a restored system bootable: the source's operating system, its boot,
    /// system and swap volumes on the target, the boot configuration data and the drive letters.
    /// </summary>
    [DataContract]
    public class FixBootRequest
    {
        [DataMember]
        public ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember]
        public OperatingSystemFamily OSVersion { get; set; }

        [DataMember]
        public string WindowsPath { get; set; }

        [DataMember]
        public VolumeName BootVolume { get; set; }

        [DataMember]
        public VolumeName SystemVolume { get; set; }

        [DataMember]
        public VolumeName SwapVolume { get; set; }

        [DataMember]
        public BiosType BiosType { get; set; }

        [DataMember]
        public BcdMetadata BcdMetadata { get; set; }

        [DataMember]
        public DriveLetterMappingDictionary DriveMappings { get; set; }
    }
}
