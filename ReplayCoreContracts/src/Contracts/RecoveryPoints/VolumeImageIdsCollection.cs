/*
 * A list of volume image id strings, serialized as a collection contract with the default name.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Ids of volume images.
    /// </summary>
    [CollectionDataContract]
    public class VolumeImageIdsCollection : List<string>
    {
        public VolumeImageIdsCollection()
        {
        }

        /// <summary>
        /// Copies the ids in their given order.
        /// </summary>
        public VolumeImageIdsCollection(IEnumerable<string> items)
            : base(items)
        {
        }
    }
}
