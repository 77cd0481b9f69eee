using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// This class contains snapshot description metadata - the one stored in the SnapshotDescription.xml.
    /// </summary>
    [DataContract(Name = "o3eVolumeSnapshotMetadataContainer", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EVolumeSnapshotMetadataContainer
    {
        /// <summary>
        /// O3E snapshot specification
        /// </summary>
        [DataMember(Order = 1, Name = "specification")]
        public O3EVolumeSnapshotSpecification Specification { get; set; }

        /// <summary>
        /// Custom metadata
        /// </summary>
        [DataMember(Order = 2, Name = "customMetadata")]
        public CustomMetadataSpecification CustomMetadata { get; set; }

        /// <summary>
        /// Individual Record bitmap. If raw builder is used - never set.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "They definitely should")]
        [DataMember(Order = 3, Name = "individualBitmap")]
        public byte[] IndividualBitmap { get; set; }

        /// <summary>
        /// Cumulative record bitmap. If raw builder is used - never set.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "They definitely should")]
        [DataMember(Order = 4, Name = "cumulativeBitmap")]
        public byte[] CumulativeBitmap { get; set; }

        /// <summary>
        /// The bitmap indicationg which blocks haven't been written to yet. If raw builder is used - filled
        /// capacity is assumed; raw builder marks every block is writable.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "They definitely should")]
        [DataMember(Order = 5, Name = "writableBitmap")]
        public byte[] WritableBitmap { get; set; }
    }
}
