/*
 * Chooses where the hash index is stored. When useDisk is set it tries a memory-mapped index; if
 * that throws OutOfMemoryException, it logs a warning and falls back to an in-memory index of the
 * same size, which is also used when useDisk is false.
 */
using System;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
	public class HashIndexFactory<TKey> : IHashIndexFactory<TKey>
		where TKey : struct
	{
		private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public IHashIndex<TKey> Create(string file, int size, bool useDisk)
		{
			if (useDisk)
			{
				try
				{
					return new MmfHashIndex<TKey>(file, size);
				}
				catch (OutOfMemoryException ex)
				{
					Logger.WarnException(ex, "Not enough space in page file. Use temp file.");
				}
			}

			return new HashIndex<TKey>(size);
		}
	}
}
