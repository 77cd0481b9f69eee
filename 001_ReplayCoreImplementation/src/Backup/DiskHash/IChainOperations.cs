/*
 * Declares lookups along the item chain at a table position: a presence flag with its value for a
 * key, and the whole chain as position–item pairs.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Backup.DiskHash
{
    #region private

    internal interface IChainOperations<TKey, TValue> where TKey : struct
    {
        Properties Properties { get; }

        Tuple<bool, TValue> Contains(int pos, TKey key);

        IList<Tuple<int, DataItem<TKey, TValue>>> GetChain(int pos, TKey key);
    }

    #endregion private
}
