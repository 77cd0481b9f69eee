/*
 * Walks a collision chain of records in the data file, starting at a given record index and
 * following each record's Next link until the key is found or the link is NotFound. GetChain
 * returns every visited (position, record) pair, ending with the match, so callers can rewrite the
 * matched record or its predecessor. Contains uses GetChain to fetch the value. The data writer is
 * shared with the owning hash, so chains reflect its latest writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	internal class ChainOperations<TKey, TValue> : IChainOperations<TKey, TValue>
		where TKey : struct, IEquatable<TKey>
	{
		/// <summary>
		/// End-of-chain marker, also found in the Next of the last record of each chain and in
		/// empty index slots.
		/// </summary>
		private const int NotFound = int.MaxValue;
		private readonly IDataWriter<TKey, TValue> _dataWriter;

		private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public ChainOperations(IDataWriter<TKey, TValue> dataWriter)
		{
			_dataWriter = dataWriter;
			Properties = new Properties();
		}

		public Properties Properties { get; private set; }


		public virtual Tuple<bool, TValue> Contains(int pos, TKey key)
		{
			IList<Tuple<int, DataItem<TKey, TValue>>> elementContent = GetChain(pos, key);
			// GetChain returns null unless the key was found, so First always finds a match here.
			TValue value = elementContent == null ? default(TValue) : elementContent.First(x => x.Item2.Key.Equals(key)).Item2.Value;
			return new Tuple<bool, TValue>(elementContent != null, value);
		}

		public IList<Tuple<int, DataItem<TKey, TValue>>> GetChain(int pos, TKey key)
		{
			bool found = false;
			var chain = new List<Tuple<int, DataItem<TKey, TValue>>>();
			int prevPostion = NotFound;
			DataItem<TKey, TValue> item;
			
			for (; !found && pos != NotFound; pos = item.Next)
			{
				item = _dataWriter.Read(pos);
				
				// Catches a record whose Next link points to itself, which would otherwise keep
				// the loop running forever.
				if (pos == prevPostion)
				{
					Logger.Error("Cyclic reference detected at address {0}", pos);
					Logger.Error("Current record Key {0} Link {1}", item.Key, item.Next);
					
					foreach (var chainRecord in chain)
					{
						Logger.Error("Chain record Position {2} Key {0} Link {1}", chainRecord.Item2.Key, chainRecord.Item2.Next, chainRecord.Item1);
					}
					
					throw new InvalidOperationException(
						string.Format(CultureInfo.InvariantCulture, "Cyclic reference detected at address {0}. The persistent Hash data file is broken.", pos));
				}

				chain.Add(new Tuple<int, DataItem<TKey, TValue>>(pos, item));
				found = item.Key.Equals(key);
				prevPostion = pos;
			}

			UpdateProperties(chain.Count);
			// On a miss the visited records are discarded and null is returned.
			return found ? chain : null;
		}


		/// <summary>
		/// Calls are dropped unless the DEBUG symbol is defined, so statistics change only in debug
		/// builds.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void UpdateProperties(int size)
		{
			Properties.MaxListSize = Math.Max(Properties.MaxListSize, size);
			// Halves the sum of the old value and the new size, so recent walks weigh more: an
			// average of 4 followed by a walk of 2 gives 3.
			Properties.AverageListSize = (Properties.AverageListSize + size)/2;
		}
	}
}
