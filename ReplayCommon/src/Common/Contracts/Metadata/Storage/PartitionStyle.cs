/*
 * The partitioning scheme of a disk, as a data-contract enum whose members serialize by name.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Partitioning scheme of a disk.
    /// </summary>
    [DataContract(Name = "partitionStyle", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PartitionStyle
    {
        /// <summary>
        /// Unknown is the zero value, so a field that is never set reads as Unknown.
        /// </summary>
        [EnumMember]
        Unknown,

        [EnumMember]
        Raw,

        [EnumMember]
        Mbr,

        [EnumMember]
        Gpt,

        [EnumMember]
        Apple,
    }
}
