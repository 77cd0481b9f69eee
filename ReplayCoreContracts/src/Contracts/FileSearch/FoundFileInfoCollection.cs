/*
 * A list of found files that serializes as a data-contract collection, so the results of a search
 * travel together.
 */
namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Files found by a search.
    /// </summary>
    [CollectionDataContract]
    public class FoundFileInfoCollection : List<FoundFileInfo>
    {
        public FoundFileInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given found files into the list in their order.
        /// </summary>
        public FoundFileInfoCollection(IEnumerable<FoundFileInfo> items)
            : base(items)
        {
        }
    }
}
