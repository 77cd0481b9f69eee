/*
 * A list of VolumeImageInfo entries that DataContractSerializer writes as a collection; the second
 * constructor fills it from any sequence.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Volume image details.
    /// </summary>
    [CollectionDataContract]
    public class VolumeImageInfoCollection : List<VolumeImageInfo>
    {
        public VolumeImageInfoCollection()
        {
        }

        /// <summary>
        /// Throws ArgumentNullException when items is null.
        /// </summary>
        public VolumeImageInfoCollection(IEnumerable<VolumeImageInfo> items)
            : base(items)
        {
        }
    }
}
