using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Nas.Internals
{
    /// <summary>
    /// The metadata of one record of the cloud storage that was made of several smaller source records (a 32 KB
    /// record of four 8 KB ones): the size and mode of each source record in order, and the compressed size of
    /// each, as their data follow one another in the record's raw data.
    /// </summary>
    [DataContract]
    public class NasUglyRecordMetadata
    {
        [DataMember]
        public uint[] SourceSizesAndModes { get; set; }

        [DataMember]
        public uint[] SourceCompressedSizes { get; set; }

        [DataMember]
        public ulong[] SourceDedupeHashes { get; set; }
    }
}
