/*
 * Stores fixed-size records in a circular buffer file and addresses them by record index rather
 * than by byte offset. Write appends at the buffer's current position and returns that index. Once
 * the record count reaches Size, Write raises RecordChange for the slot it is about to overwrite,
 * so a listener can unlink the old record first. Initialize must be called before any read, write
 * or Count, because it creates the buffer.
 */
using System;
using System.Globalization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Ioc;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	public sealed class DataWriter<TKey, TValue> : IDataWriter<TKey, TValue>
		where TKey : struct
	{
		private readonly string _dataFile;
		/// <summary>
		/// Capacity in records; the buffer is sized to this count times the record length.
		/// </summary>
		private int _size;
		private ICircularBuffer _circularStream;

		public DataWriter(string dataFile)
		{
			_dataFile = dataFile;
		}

		public event EventHandler<DataWriterEventArgs> RecordChange;

		public ulong Count
		{
			get { return _circularStream.Count; }
		}

		public int Size
		{
			get { return _size; }
			set
			{
				_size = value;
				// Resizes the buffer in bytes: for example, 2000 records of 20 bytes become 40,000
				// bytes.
				if (_circularStream != null) _circularStream.Resize(ToInternalOffset(_size));
			}
		}

		/// <summary>
		/// Initializes data writer instance.
		/// </summary>
		/// <param name="size">Data file size</param>
		public void Initialize(int size)
		{
			_size = size;
			ICircularBufferFactory circularBufferFactory = Container.Current.Resolve<ICircularBufferFactory>();
			_circularStream = circularBufferFactory.Create(_dataFile, ToInternalOffset(size));
		}

		public int Write(DataItem<TKey, TValue> keyValue)
		{
			var data = keyValue.GetBytes();
			var externalPosition = ToExternalOffset(_circularStream.Position);

			if (externalPosition >= Size)
			{
				throw new ArgumentOutOfRangeException(
					string.Format(
						CultureInfo.InvariantCulture,
						"Try to write at position {0} when maximum file size is {1}. Total write count {2}", 
						externalPosition, 
						Size,
						Count));
			}

			// The event fires before the write, so the handler can still read the old record at
			// this index.
			if (Count >= (uint)Size && RecordChange != null)
			{
				// when we need to reuse space in file, dispose original location first,
				// so hash will have correct value in case when it uses location as index:
				RecordChange(this, new DataWriterEventArgs(externalPosition));
			}

			_circularStream.Write(data, data.Length);

			return externalPosition;
		}

		public void Write(int location, DataItem<TKey, TValue> keyValue)
		{
			var data = keyValue.GetBytes();
			// Overwrites a record in place by index and raises no RecordChange.
			_circularStream.Write(data, data.Length, ToInternalOffset(location));
		}

		public DataItem<TKey, TValue> Read(int location)
		{
			var data = new byte[DataItem<TKey, TValue>.Size];
			_circularStream.Read(data, data.Length, ToInternalOffset(location));
			return DataItem<TKey, TValue>.GetStruct(data);
		}

		public void Flush()
		{
			// No actual flushing needed because memory mapping is used
		}

		public void Dispose()
		{
			if (_circularStream != null)
			{
				_circularStream.Dispose();
				_circularStream = null;
			}
		}

		private static int ToExternalOffset(long pos)
		{
			// A record index beyond int range throws OverflowException because of checked.
			return checked((int)(pos / DataItem<TKey, TValue>.Size));
		}

		private static long ToInternalOffset(int pos)
		{
			// Multiplying in long keeps large files addressable: 200,000,000 records of 20 bytes
			// make 4,000,000,000 bytes, which is past int range.
			return pos * (long)DataItem<TKey, TValue>.Size;
		}
	}
}
