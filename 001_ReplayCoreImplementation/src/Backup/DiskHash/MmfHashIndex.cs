/*
 * Keeps the hash table of chain-head record indices in a memory-mapped region, one int slot per
 * bucket. When the file's directory exists the region is backed by that file; otherwise a new map
 * is created using the path as its name. Construction fills every slot with int.MaxValue, the
 * empty marker, so any earlier contents of the file are overwritten.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using Replay.Common.Containers.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mmf", Justification = "Memory mapped file.")]
	public sealed class MmfHashIndex<TKey> : IHashIndex<TKey>
		where TKey : struct
	{
		private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private static readonly StructMarshaler<int> Marshaler = new StructMarshaler<int>();
		private MemoryMappedFile _mmf;
		private MemoryMappedViewAccessor _fileView;

		public MmfHashIndex(string file, int size)
		{
			Size = (uint) size;

			string dir = Path.GetDirectoryName(file);
			_mmf = dir != null && Directory.Exists(dir)
				? MemoryMappedFile.CreateFromFile(file, FileMode.OpenOrCreate, null, Size*Marshaler.Size, MemoryMappedFileAccess.ReadWrite)
				: MemoryMappedFile.CreateNew(file, Size*Marshaler.Size);

			_fileView = _mmf.CreateViewAccessor(0, Size*Marshaler.Size, MemoryMappedFileAccess.ReadWrite);
			InitIndex();
		}

		public uint Size { get; private set; }

		public void Flush()
		{
			_fileView.Flush();
		}

		public int GetKeyIndex(TKey key)
		{
			int k = GetHash(key);

			return GetHashtableValue(k);
		}

		public int GetHashtableValue(int tableIndex)
		{
			var data = new byte[Marshaler.Size];
			// The offset is computed in long so that large tables do not overflow int.
			_fileView.ReadArray((long)tableIndex*Marshaler.Size, data, 0, data.Length);

			return Marshaler.ToStruct(data, 0);
		}

		public void SetHashtableValue(int tableIndex, int value)
		{
			byte[] data = Marshaler.ToByteArray(value);
			_fileView.WriteArray((long)tableIndex*Marshaler.Size, data, 0, data.Length);
		}

		public int GetHash(TKey key)
		{
			// Adding 2^31 makes any int hash code non-negative before the modulo: a hash code of
			// -5 with Size 10 gives 2147483643 % 10 = 3.
			return (int) ((2147483648L + key.GetHashCode())%Size);
		}

		public void Dispose()
		{
			if (_mmf != null)
			{
				_mmf.Dispose();
				_mmf = null;
			}

			if (_fileView != null)
			{
				_fileView.Dispose();
				_fileView = null;
			}
		}

		private void InitIndex()
		{
			var sw = new System.Diagnostics.Stopwatch();
			sw.Start();

			byte[] data = Marshaler.ToByteArray(int.MaxValue);

			for (long i = 0; i < Size; i++)
			{
				_fileView.WriteArray(i*Marshaler.Size, data, 0, data.Length);
			}

			sw.Stop();
			Logger.Debug("Hash table initialized in {0} sec.", sw.Elapsed.TotalSeconds);
		}
	}
}
