/*
 * A list of search states that serializes as a data-contract collection, so several searches can
 * be returned at once.
 */
namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The states of searches for files.
    /// </summary>
    [CollectionDataContract]
    public class FileSearchInfoCollection : List<FileSearchInfo>
    {
        public FileSearchInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given search states into the list in their order.
        /// </summary>
        public FileSearchInfoCollection(IEnumerable<FileSearchInfo> items)
            : base(items)
        {
        }
    }
}
