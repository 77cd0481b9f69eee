using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Nas.Internals
{
    /// <summary>
    /// The metadata of one record of the cloud storage that was made of several smaller source records (a 32 KB
    /// record of four 8 KB ones), whose raw data follow one another in the record's data: for each source record in
    /// order, its size with the mode bits, its dedupe hash and its integrity checksum.
    /// </summary>
    [DataContract]
    public class NasUglyRecordMetadata
    {
        [DataMember]
        public uint[] SourceSizesAndModes { get; set; }

        [DataMember]
        public ulong[] SourceDedupeHashes { get; set; }

        [DataMember]
        public uint[] SourceIntegrityChecksums { get; set; }
    }
}
