/*
 * Creates UInt64-keyed persistent hashes that reserve UInt64.MaxValue as the unused key and never
 * grow past initialSize.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
	public class ArchiveHashFactory : IArchiveHashFactory
	{
		public IPersistentHash<UInt64, T> Create<T>(int initialSize)
		{
			return new PersistentHash<UInt64, T>(initialSize, UInt64.MaxValue);
		}
	}
}
