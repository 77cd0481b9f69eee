/*
 * Defines the fixed-size record stored in the data file: a key, a value and the record index of
 * the next record in the same chain. GetBytes lays the three fields end to end in that order, and
 * GetStruct reads them back from the same offsets. Both must agree with Size, which is the sum of
 * the three marshaled sizes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Implementation.Utilities;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	/// <summary>
	/// Data unit
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "It's just for binary serialization purpose")]
	public struct DataItem<TKey, TValue>
		where TKey : struct
	{
		/// <summary>
		/// Key
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Required.")]
		public TKey Key;

		/// <summary>
		/// Value
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Required.")]
		public TValue Value;

		/// <summary>
		/// Reference to next item in data file(linked list)
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Required.")]
		public int Next;

		private static readonly StructMarshaler<TKey> KeyMarshaler = new StructMarshaler<TKey>();
		private static readonly StructMarshaler<TValue> ValueMarshaler = new StructMarshaler<TValue>();
		private static readonly StructMarshaler<int> RefMarshaler = new StructMarshaler<int>();

		/// <summary>
		/// Cached record length, kept separately for each closed generic type; zero means it has
		/// not been computed yet.
		/// </summary>
		private static int _size;

		/// <summary>
		/// Get structure size
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "works correctly")]
		public static int Size
		{
			get
			{
				if (_size == 0)
				{
					// For example, an 8-byte key, an 8-byte value and a 4-byte link give a 20-byte
					// record.
					_size = KeyMarshaler.Size + ValueMarshaler.Size + RefMarshaler.Size;
				}

				return _size;
			}
		}

		public byte[] GetBytes()
		{
			byte[] keyBytes = KeyMarshaler.ToByteArray(Key);
			byte[] valueBytes = ValueMarshaler.ToByteArray(Value);
			byte[] nextByte = RefMarshaler.ToByteArray(Next);
			// The buffer is Size bytes, so the key goes at offset 0, the value right after the key
			// and the link after the value.
			var data = new byte[Size];
			Array.Copy(keyBytes, data, keyBytes.Length);
			Array.Copy(valueBytes, 0, data, keyBytes.Length, valueBytes.Length);
			Array.Copy(nextByte, 0, data, keyBytes.Length + valueBytes.Length, nextByte.Length);

			return data;
		}

		[SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "It's by design. We really want to do this way.")]
		public static DataItem<TKey, TValue> GetStruct(byte[] data)
		{
			// Offsets mirror GetBytes, so data must hold at least Size bytes laid out the same
			// way.
			return new DataItem<TKey, TValue>
			{
				Key = KeyMarshaler.ToStruct(data, 0),
				Value = ValueMarshaler.ToStruct(data, KeyMarshaler.Size),
				Next = RefMarshaler.ToStruct(data, KeyMarshaler.Size + ValueMarshaler.Size)
			};
		}
	}
}
