using System;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// The record id of each volume block of a DVM volume image, merged from its chain of index files.
    /// </summary>
    public interface IIndexEntriesMap : IIndexEntriesMapBase, IDisposable
    {
        /// <summary>
        /// Gets or sets the record id of a block; reading a block that has none throws KeyNotFoundException.
        /// </summary>
        ulong this[ulong block] { get; set; }

        /// <summary>
        /// Gets the number of blocks that have a record.
        /// </summary>
        long EntriesCount { get; }

        int RefCount { get; }

        bool TryGetValue(ulong block, out ulong recordId);

        /// <summary>
        /// Adds the record of a block that has none yet; false when the block already has one.
        /// </summary>
        bool TryAdd(ulong block, ulong recordId);

        /// <summary>
        /// Takes a reference; the map stays alive until every holder calls Release.
        /// </summary>
        void Retain();
    }
}
