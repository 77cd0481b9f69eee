/*
 * Declares a disposable hash table of integer slots that maps a key to a slot index or hash and
 * gets or sets slot values.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash
{
    public interface IHashIndex<in T> : IDisposable
    {
        uint Size { get; }

        int GetKeyIndex(T key);

        int GetHashtableValue(int tableIndex);

        void SetHashtableValue(int tableIndex, int value);

        int GetHash(T key);

        void Flush();
    }
}
