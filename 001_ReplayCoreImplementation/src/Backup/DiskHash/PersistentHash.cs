/*
 * Implements a disk-backed hash map with separate chaining: an index maps each bucket to the
 * record index of its chain head, and each record in the data file links to the next record of the
 * same bucket. The data writer is a fixed-capacity circular store. When it wraps, its RecordChange
 * event makes this class remove the key being overwritten, which raises RecordDeleted, so the
 * oldest records are evicted once growth stops. Add doubles capacity up to the maximum and
 * rebuilds the index from the data file. The reserved unused key marks freed records and an empty
 * lookup cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Ioc;
using Replay.Core.Implementation.Backup.DiskHash.Factories;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	public sealed class PersistentHash<TKey, TValue> : IPersistentHash<TKey, TValue>
		where TKey : struct, IEquatable<TKey>
	{
		private const int NotFound = int.MaxValue;
		private const string IndexFile = "index";
		private const string DataFile = "data";
		/// <summary>
		/// Above this element count the index is kept on disk even when there is no local
		/// directory.
		/// </summary>
		private const int MaxInMemoryHashSize = 60000000;
		/// <summary>
		/// Reserved key written into freed records; Add and Update reject it.
		/// </summary>
		private readonly TKey _unusedKey;
		private readonly int _maxSize;
		private readonly string _dataFile;
		private readonly string _indexFile;
		private int _elementCount;
		private IHashIndex<TKey> _hashIndex;
		private IDataWriter<TKey, TValue> _dataWriter;
		private IChainOperations<TKey, TValue> _chainOperations;
		private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Caches the last key found by Contains together with its value; holding the unused key
		/// means the cache is empty.
		/// </summary>
		private KeyValuePair<TKey, TValue> _lastContains;

		public PersistentHash(int initialSize, TKey unusedKey, int maxSize = -1, string localPath = null)
		{
			_elementCount = initialSize;
			// A maxSize below initialSize, including the default -1, pins capacity at initialSize
			// so the hash never grows.
			_maxSize = maxSize < initialSize ? initialSize : maxSize;
			_unusedKey = unusedKey;

			if (localPath != null)
			{
				// Create path for file if needed.
				UriSyntaxVerificationHelper.VerifyLocalPath(localPath);

				if (!Directory.Exists(localPath)) Directory.CreateDirectory(localPath);

				_indexFile = Path.Combine(localPath, IndexFile);
				_dataFile = Path.Combine(localPath, DataFile);
			}
			else
			{
				// Without a local path the files get unique GUID-prefixed names with no directory
				// part.
				string guid = Guid.NewGuid().ToString();
				_dataFile = string.Format(CultureInfo.InvariantCulture, "{0}_data", guid);
				_indexFile = string.Format(CultureInfo.InvariantCulture, "{0}_index", guid);
			}

			Initialize();
		}

		/// <summary>
		/// This event is fired when existing record is deleted to make place for new record.
		/// </summary>
		public event EventHandler<PersistentHashEventArgs> RecordDeleted;

		public ulong Count
		{
			get { return _dataWriter.Count; }
		}

		public void Initialize()
		{
			// Clear also calls Initialize and keeps the grown _elementCount, so a cleared hash
			// reopens at its current capacity.
			_lastContains = new KeyValuePair<TKey, TValue>(_unusedKey, default(TValue));

			InitHash();
			InitFiles();
		}

		public void Flush()
		{
			_dataWriter.Flush();
			_hashIndex.Flush();
		}

		public void Dispose()
		{
			PrintHashStatistics();
			CloseAllFiles();
		}

		public bool Contains(TKey key)
		{
			if (_lastContains.Key.Equals(key))
			{
				// A match on the cached key counts as a hit unless the cache is empty, so looking
				// up the unused key here returns false.
				return !_lastContains.Key.Equals(_unusedKey);
			}

			var k = _hashIndex.GetKeyIndex(key);

			if (k == NotFound)
			{
				return false;
			}

			var result = _chainOperations.Contains(k, key);
			if (result.Item1)
			{
				// Only hits are cached; misses leave the cache unchanged.
				_lastContains = new KeyValuePair<TKey, TValue>(key, result.Item2);
				return true;
			}

			return false;
		}


		public bool TryGetValue(TKey key, out TValue value)
		{
			// The reserved key is rejected before the cache check, because an empty cache holds
			// that key and would report it as present.
			if (key.Equals(_unusedKey))
			{
				value = default(TValue);
				return false;
			}

			if (_lastContains.Key.Equals(key))
			{
				value = _lastContains.Value;
				return true;
			}

			var k = _hashIndex.GetKeyIndex(key);

			if (k == NotFound)
			{
				value = default(TValue);
				return false;
			}

			var t = _chainOperations.Contains(k, key);
			if (t.Item1)
			{
				value = t.Item2;
				return true;
			}


			value = default(TValue);
			return false;
		}

		public void Add(TKey key, TValue value)
		{
			VerifyKey(key);

			if (Contains(key))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Key {0} is already present.", key), "key");
			}

			// Growth example: with initialSize 1000 and maxSize 4000, the hash resizes to 2000
			// when Count reaches 999, later to 4000, and after that new records overwrite the
			// oldest.
			if (_elementCount < _maxSize
				&& _dataWriter.Count + 1 >= (uint) _elementCount)
			{
				Resize(Math.Min(_elementCount*2, _maxSize));
			}

			StartAdd(key, value);
		}

		public void Update(TKey key, TValue value)
		{
			VerifyKey(key);
			// The cache holds a value, so it is cleared before the stored value changes.
			ResetLastContains();

			var hash = _hashIndex.GetHash(key);
			var pos = _hashIndex.GetHashtableValue(hash);
			if (pos != NotFound)
			{
				var lst = _chainOperations.GetChain(pos, key);
				if (lst != null)
				{
					// GetChain ends at the matching record, which is rewritten in place with its
					// Next kept so the chain stays linked.
					var chainItem = lst.Last();
					_dataWriter.Write(chainItem.Item1, new DataItem<TKey, TValue> { Key = key, Value = value, Next = chainItem.Item2.Next });
					return;
				}
			}

			throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Key {0} not found.", key), "key");
		}

		public bool Remove(TKey key)
		{
			bool result = false;
			if (!key.Equals(_unusedKey))
			{
				ResetLastContains();

				var hash = _hashIndex.GetHash(key);
				var pos = _hashIndex.GetHashtableValue(hash);

				if (pos != NotFound)
				{
					var lst = _chainOperations.GetChain(pos, key);
					if (lst != null)
					{
						var head = lst[0];
						var data = head.Item2;

						// if the key is at the head of the chain, unlink it and free space.
						if (data.Key.Equals(key))
						{
							// The bucket now points past the removed head, and then the head's
							// slot is marked free with the unused key.
							_hashIndex.SetHashtableValue(hash, head.Item2.Next);
							_dataWriter.Write(pos, new DataItem<TKey, TValue> {Key = _unusedKey, Next = NotFound});
						}
						else
						{
							var last = lst.Last();
							data = last.Item2;

							if (!data.Key.Equals(key))
							{
								throw new InvalidOperationException("Key expected to be at the end of the list");
							}

							// A match beyond the head means the chain has at least two entries, so
							// the predecessor is the second-to-last entry.
							var previous = lst[lst.Count - 2];
							if (previous.Item2.Next != last.Item1)
							{
								throw new InvalidOperationException("Parent element does not refer to the current");
							}

							// The predecessor is relinked to the removed record's successor before
							// the removed slot is freed.
							_dataWriter.Write(previous.Item1, new DataItem<TKey, TValue> { Key = previous.Item2.Key, Value = previous.Item2.Value, Next = last.Item2.Next });
							_dataWriter.Write(last.Item1, new DataItem<TKey, TValue> { Key = _unusedKey, Next = NotFound });
						}

						result = true;

						// Also raised for evictions, because OnRecordChange calls Remove.
						if (RecordDeleted != null) RecordDeleted(this, new PersistentHashEventArgs { Key = key });
					}
				}
			}

			return result;
		}

		public void Clear()
		{
			PrintHashStatistics();
			CloseAllFiles();
			Initialize();
		}

		private void ResetLastContains()
		{
			_lastContains = new KeyValuePair<TKey, TValue>(_unusedKey, default(TValue));
		}

		private void VerifyKey(TKey key)
		{
			if (key.Equals(_unusedKey))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Key value '{0}' is reserved for internal use.", _unusedKey), "key");
			}
		}

		private void StartAdd(TKey key, TValue value)
		{
			int keysListIndex = _hashIndex.GetHash(key);
			int nextDataPosition = _hashIndex.GetHashtableValue(keysListIndex);

			var elementData = new DataItem<TKey, TValue>
			{
				Key = key,
				Value = value,
				Next = nextDataPosition
			};

			// This write may evict the slot's old occupant through OnRecordChange and Remove,
			// which can change this bucket's head.
			int dataWriterIndex = _dataWriter.Write(elementData);

			// in rare cases, when we write into new position, it's already refer to somewhere - most likely we were reusing existing space.
			// when this happens, we need to un-link the record first before linking it under a new chain.
			var position = _hashIndex.GetHashtableValue(keysListIndex);
			// Example: the bucket head is slot 3 and the writer wraps onto slot 3. The new record
			// first gets Next 3, the eviction sets the head to slot 3's old Next, say NotFound, so
			// the record is rewritten with Next NotFound.
			if (nextDataPosition != position)
			{
				elementData.Next = position;
				_dataWriter.Write(dataWriterIndex, elementData);
			}

			// The new record becomes the chain head.
			_hashIndex.SetHashtableValue(keysListIndex, dataWriterIndex);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Used in destructor.")]
		private void CloseAllFiles()
		{
			if (_hashIndex != null)
			{
				_hashIndex.Dispose();
				_hashIndex = null;
			}

			if (_dataWriter != null)
			{
				_dataWriter.Dispose();
				_dataWriter = null;
			}
		}

		private void Resize(int newSize)
		{
			// Sizes that are smaller or equal are ignored.
			if (newSize > _elementCount)
			{
				// Updated before InitHash so the new table gets 125% of the new capacity, for
				// example 2500 buckets for 2000 records.
				_elementCount = newSize;
				_hashIndex.Dispose();
				InitHash();

				int i = 0;

				// The scan covers the data file's old size, because the file is enlarged only
				// after the index is rebuilt.
				while (i < _dataWriter.Size)
				{
					var keyValue = _dataWriter.Read(i);

					if (keyValue.Key.Equals(_unusedKey))
					{
						// if key is unused, skip writing this position and continue (no need to update hash).
						i++;
						continue;
					}

					var hashIndex = _hashIndex.GetHash(keyValue.Key);
					var nextPos = _hashIndex.GetHashtableValue(hashIndex);
					// Each live record is pushed onto its new bucket's head and linked to the
					// previous head.
					_hashIndex.SetHashtableValue(hashIndex, i);

					// Records are rewritten only when their link changes.
					if (keyValue.Next != nextPos)
					{
						keyValue.Next = nextPos;
						_dataWriter.Write(i, keyValue);
					}

					// continue Loop
					i++;
				}

				_dataWriter.Size = newSize; // Actual expansion of the data file used here.
			}
		}

		private void InitHash()
		{
			IHashIndexFactory<TKey> factory = Container.Current.Resolve<IHashIndexFactory<TKey>>();
			string indexDir = Path.GetDirectoryName(_indexFile);
			// The disk is used when the count exceeds MaxInMemoryHashSize or when the index file's
			// directory exists.
			bool useDisk = _elementCount > MaxInMemoryHashSize || indexDir != null && Directory.Exists(indexDir);
			_hashIndex = factory.Create( _indexFile, GetTableElementsCount(), useDisk);
		}

		private void InitFiles()
		{
			IDataWriterFactory<TKey, TValue> factory = Container.Current.Resolve<IDataWriterFactory<TKey, TValue>>();

			_dataWriter = factory.Create(_dataFile);
			_dataWriter.Initialize(_elementCount);

			// Subscribe for full file notification
			_dataWriter.RecordChange += OnRecordChange;

			// Chain walks read through the same data writer, so this must follow the writer's
			// creation.
			_chainOperations = new ChainOperations<TKey, TValue>(_dataWriter);
		}

		private void OnRecordChange(object sender, DataWriterEventArgs args)
		{
			// Reads the record about to be overwritten and removes its key; a freed slot holds the
			// unused key, which Remove ignores.
			var data = _dataWriter.Read(args.DataFilePosition);
			Remove(data.Key);
		}

		/// <summary>
		/// For 1000 elements this gives 1000 / 4 + 1000 = 1250 buckets.
		/// </summary>
		private int GetTableElementsCount()
		{
			// Uses 25% extra space.
			return _elementCount / 4 + _elementCount;
		}

		/// <summary>
		/// Calls are dropped unless the DEBUG symbol is defined, so statistics are logged only in
		/// debug builds.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void PrintHashStatistics()
		{
			Logger.Debug(
				"Chain size average: {0:0.##}, Max: {1}, Total records: {2}",
				_chainOperations.Properties.AverageListSize,
				_chainOperations.Properties.MaxListSize,
				Count);
		}
	}
}
