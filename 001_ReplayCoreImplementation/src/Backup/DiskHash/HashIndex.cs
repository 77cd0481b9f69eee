using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	/// <summary>
	/// This class represents a thin wrapper for creating and managing a structure located in memory.
	/// </summary>
	public sealed class HashIndex<TKey> : IHashIndex<TKey>
		where TKey : struct
	{
		/// <summary>
		/// Every bucket starts as int.MaxValue, the empty-chain marker. The checked cast throws on
		/// a negative size.
		/// </summary>
		public HashIndex(int size)
		{
			Size = checked((uint) size);
			_hashKeys = new List<int>(Enumerable.Repeat(int.MaxValue, size));
		}

		private IList<int> _hashKeys;

		public uint Size { get; private set; }

		public int GetKeyIndex(TKey key)
		{
			int k = GetHash(key);

			return GetHashtableValue(k);
		}

		public int GetHashtableValue(int tableIndex)
		{
			return _hashKeys[tableIndex];
		}

		public void SetHashtableValue(int tableIndex, int value)
		{
			_hashKeys[tableIndex] = value;
		}

		public int GetHash(TKey key)
		{
			// Adding 2^31 lifts any int hash to non-negative before the modulo. E.g. hash -1 with
			// Size 10 gives 2147483647 % 10 = 7.
			return (int) ((2147483648L + key.GetHashCode())%Size);
		}

		public void Flush()
		{
			// No need to implement because memory storage used.
		}

		public void Dispose()
		{
			_hashKeys = null;
		}
	}
}
