namespace Replay.Common.Contracts.Metadata.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Volumes of a protected machine.
    /// </summary>
    [CollectionDataContract]
    public class VolumesCollection : List<Volume>
    {
        public VolumesCollection()
        {
        }

        public VolumesCollection(IEnumerable<Volume> items)
            : base(items)
        {
        }
    }
}
