/*
 * A list of volume names as a data-contract collection; VolumeName equality ignores case, so
 * Contains and IndexOf match GUID names that differ only in case.
 */
namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.Serialization;

    /// <summary>
    /// Volume names.
    /// </summary>
    [CollectionDataContract]
    public class VolumeNameCollection : List<VolumeName>
    {
        public VolumeNameCollection()
        {
        }

        public VolumeNameCollection(IEnumerable<VolumeName> items)
            : base(items)
        {
        }
    }
}
