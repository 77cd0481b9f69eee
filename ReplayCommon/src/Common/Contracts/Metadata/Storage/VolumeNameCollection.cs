namespace Replay.Common.Contracts.Metadata.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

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
