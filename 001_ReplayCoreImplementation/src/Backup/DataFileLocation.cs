/*
 * Packs a 48-bit file offset and a 16-bit CRC into one 64-bit value that is stored and marshaled
 * as a single unsigned long without padding. The constructor and both setters mask each part, so
 * writing one part never disturbs the other.
 */
namespace Replay.Core.Implementation.Backup
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    ///     We store locations as a 64 bit number and a 16 bit crc check It's easier
    ///     to work with and save and allows us to do pointer arithmetic when working
    ///     with the level indexes in bulk
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage(
        "Microsoft.Performance",
        "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "just for I/O and as a dictionary value")]
    public struct DataFileLocation
    {
        [MarshalAs(UnmanagedType.U8)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "for marshaling")]
        public UInt64 Location;

        /// <summary>
        /// Offset bits above 48 are silently dropped; for example, offset 0x0002000000000005 is
        /// stored as offset 0x5.
        /// </summary>
        private const UInt64 Lower48 = 0x0000FFFFFFFFFFFF;

        private const UInt64 Upper16 = 0xFFFF000000000000;

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "crc", Justification = "that's what it is called")]
        public DataFileLocation(UInt64 offset, UInt16 crc)
            : this()
        {
            // For example, crc 0xABCD and offset 0x10 give Location 0xABCD000000000010.
            this.Location = ((UInt64)crc << 48 & Upper16) | (offset & Lower48);
        }

        public UInt64 Offset
        {
            get
            {
                return this.Location & Lower48;
            }

            set
            {
                // Keeps the current CRC bits and replaces only the offset.
                this.Location = (this.Location & Upper16) | (value & Lower48);
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Crc", Justification = "that's what it is called")]
        public UInt16 Crc
        {
            get
            {
                return (UInt16)((this.Location & Upper16) >> 48);
            }

            set
            {
                // Keeps the current offset bits and replaces only the top 16 bits.
                this.Location = (this.Location & Lower48) | ((UInt64)value << 48 & Upper16);
            }
        }
    }
}
