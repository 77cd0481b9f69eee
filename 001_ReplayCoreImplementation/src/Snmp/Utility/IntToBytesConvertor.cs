using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Snmp.Utility
{
	/// <summary>
	/// BER encoding of integers, lengths and object identifier sub-identifiers (X.690).
	/// </summary>
	public static class IntToBytesConvertor
	{
		/// <summary>
		/// A signed integer in the fewest two's complement bytes, most significant first.
		/// For example 0 gives 00, 127 gives 7F, 128 gives 00 80, -1 gives FF.
		/// </summary>
		public static IEnumerable<byte> PackToBytes(int value)
		{
			var bytes = new List<byte>();
			long current = value;
			do
			{
				bytes.Insert(0, (byte)(current & 0xFF));
				current >>= 8;
			}
			while (!(current == 0 && (bytes[0] & 0x80) == 0) && !(current == -1 && (bytes[0] & 0x80) != 0));
			return bytes;
		}

		/// <summary>
		/// An unsigned integer (such as TimeTicks) in the fewest bytes; a leading 00 is added when
		/// the high bit of the first byte is set, so it is not read as negative.
		/// </summary>
		public static IEnumerable<byte> PackToBytes(uint value)
		{
			var bytes = new List<byte>();
			var current = value;
			do
			{
				bytes.Insert(0, (byte)(current & 0xFF));
				current >>= 8;
			}
			while (current != 0);
			if ((bytes[0] & 0x80) != 0)
			{
				bytes.Insert(0, 0);
			}
			return bytes;
		}

		/// <summary>
		/// A length: below 128 in one byte, otherwise 0x80 plus the count of the bytes that follow.
		/// </summary>
		public static IEnumerable<byte> PackLength(uint length)
		{
			if (length < 0x80)
			{
				return new[] { (byte)length };
			}
			var bytes = new List<byte>();
			var current = length;
			while (current != 0)
			{
				bytes.Insert(0, (byte)(current & 0xFF));
				current >>= 8;
			}
			bytes.Insert(0, (byte)(0x80 | bytes.Count));
			return bytes;
		}

		/// <summary>
		/// A sub-identifier in base 128, most significant group first, every byte but the last with
		/// the high bit set. For example 840 gives 86 48.
		/// </summary>
		public static IEnumerable<byte> PackTo7BitsChunks(uint value)
		{
			var chunks = new List<byte> { (byte)(value & 0x7F) };
			var current = value >> 7;
			while (current != 0)
			{
				chunks.Insert(0, (byte)(0x80 | (current & 0x7F)));
				current >>= 7;
			}
			return chunks.ToArray();
		}
	}
}
