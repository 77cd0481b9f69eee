using System;
using System.IO;
using System.Text;
using DiscUtils;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// The first bytes of a volume, where file systems keep their boot sector or superblock.
    /// </summary>
    internal sealed class VolumeBootSector
    {
        /// <summary>
        /// Enough to hold the boot sector, the ext superblock (at 1 KiB) and the Btrfs superblock (at 64 KiB).
        /// </summary>
        private const int Size = 0x10100;

        private readonly byte[] _bytes;

        private VolumeBootSector(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static VolumeBootSector Read(LogicalVolumeInfo volume)
        {
            var bytes = new byte[Size];
            using (var stream = volume.Open())
            {
                var total = 0;
                while (total < bytes.Length)
                {
                    var read = stream.Read(bytes, total, bytes.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }

                    total += read;
                }
            }

            return new VolumeBootSector(bytes);
        }

        public byte this[int offset]
        {
            get { return _bytes[offset]; }
        }

        public bool HasAscii(int offset, string text)
        {
            return Encoding.ASCII.GetString(_bytes, offset, text.Length) == text;
        }

        public ushort UInt16(int offset)
        {
            return BitConverter.ToUInt16(_bytes, offset);
        }

        public uint UInt32(int offset)
        {
            return BitConverter.ToUInt32(_bytes, offset);
        }

        public uint UInt32BigEndian(int offset)
        {
            return (uint)(_bytes[offset] << 24 | _bytes[offset + 1] << 16 | _bytes[offset + 2] << 8 | _bytes[offset + 3]);
        }
    }
}
