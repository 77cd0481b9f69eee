using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// A run of index entries (volume block and its record id, in index order) handed from the index reader to the
    /// writer of a merged file version.
    /// </summary>
    public sealed class RecordIdsPortion
    {
        private readonly List<KeyValuePair<ulong, ulong>> _entries;

        public RecordIdsPortion(int capacity)
        {
            _entries = new List<KeyValuePair<ulong, ulong>>(capacity);
        }

        public IList<KeyValuePair<ulong, ulong>> Entries => _entries;

        public int Count => _entries.Count;

        public void Add(ulong block, ulong recordId)
        {
            _entries.Add(new KeyValuePair<ulong, ulong>(block, recordId));
        }
    }
}
