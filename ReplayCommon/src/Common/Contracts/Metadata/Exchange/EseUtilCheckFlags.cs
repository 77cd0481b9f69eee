using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The state of the mountability and checksum checks of an Exchange database in a recovery point.
    /// </summary>
    [Flags]
    [DataContract(Name = "eseUtilCheckFlags", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum EseUtilCheckFlags
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        MountabilityAttempted = 0x001,

        [EnumMember]
        MountabilityPasses = 0x002,

        [EnumMember]
        MountabilityFails = 0x004,

        [EnumMember]
        ChecksumAttempted = 0x010,

        [EnumMember]
        ChecksumFails = 0x040,

        /// <summary>The checksum check passed (0x100, what the checksum job looks for).</summary>
        [EnumMember]
        ChecksumPasses = 0x100
    }
}
