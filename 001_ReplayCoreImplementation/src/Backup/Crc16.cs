/*
 * Computes a table-driven CRC-16 with the reflected polynomial 0xA001, starting from zero with no
 * final XOR. The constructor fills a 256-entry lookup table once, and each checksum method feeds
 * its bytes through that table.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Replay.Core.Implementation.Backup
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Crc", Justification = "it is right")]
    public class Crc16
    {
        private const ushort Polynomial = 0xA001;
        private readonly ushort[] _table = new ushort[256];

        /// <summary>
        /// Each entry is the CRC of byte i alone, built by eight shift-and-XOR steps over its bits,
        /// lowest bit first.
        /// </summary>
        public Crc16()
        {
            for (var i = 0; i < _table.Length; ++i)
            {
                ushort value = 0;
                var temp = (ushort)i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ Polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                _table[i] = value;
            }
        }

        public ushort ComputeChecksum(IEnumerable<byte> bytes)
        {
            // Starting at zero means empty input yields 0.
            ushort crc = 0;
            foreach (var b in bytes)
            {
                // The low byte of the running CRC XORed with the input byte picks the table entry,
                // while the high byte shifts down.
                var index = (byte)(crc ^ b);
                crc = (ushort)((crc >> 8) ^ _table[index]);
            }
            return crc;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bytes", Justification = "sometimes a spade is a spade")]
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            var crc = ComputeChecksum(bytes);
            // Returns the two checksum bytes in the machine's byte order.
            return System.BitConverter.GetBytes(crc);
        }

        public ushort ComputeChecksumFromULongs(IEnumerable<ulong> values)
        {
            IEnumerable<byte> initialValue = new List<byte>();
            // Each value becomes eight bytes in machine byte order, appended lazily in input
            // order, so the checksum depends on platform endianness.
            initialValue = values.Aggregate(initialValue, 
                (current, val) => current.Concat(System.BitConverter.GetBytes(val)));
            return ComputeChecksum(initialValue);
        }
    }
}
