/*
 * A list of volume metadata as a data-contract collection; the Separate extension can split any
 * such sequence by cluster membership.
 */
namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.Serialization;

    /// <summary>
    /// Volumes of a protected machine.
    /// </summary>
    [CollectionDataContract]
    public class VolumesCollection : List<Volume>
    {
        public VolumesCollection()
        {
        }

        /// <summary>
        /// Copies the given volumes into the new list; a null sequence makes the base List
        /// constructor throw.
        /// </summary>
        public VolumesCollection(IEnumerable<Volume> items)
            : base(items)
        {
        }
    }
}
