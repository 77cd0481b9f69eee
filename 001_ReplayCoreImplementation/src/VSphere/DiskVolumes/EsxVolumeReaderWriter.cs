using System;
using System.Linq;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
    /// <summary>
    /// A volume on a virtual disk: maps the volume's sectors onto the disk's sectors through the volume's extents, in
    /// the order of their start offsets, and reads or writes the disk through its reader/writer.
    /// </summary>
    public sealed class EsxVolumeReaderWriter : IEsxVolumeReaderWriter
    {
        private readonly IEsxDeviceReaderWriter _diskReaderWriter;
        private readonly EsxVolumeExtent[] _extents;
        private readonly ulong _bytesPerSector;

        public EsxVolumeReaderWriter(IEsxDeviceReaderWriter diskReaderWriter, EsxVolumeMetadata volumeMetadata)
        {
            if (diskReaderWriter == null)
            {
                throw new ArgumentNullException(nameof(diskReaderWriter));
            }

            if (volumeMetadata == null)
            {
                throw new ArgumentNullException(nameof(volumeMetadata));
            }

            _diskReaderWriter = diskReaderWriter;
            _extents = (volumeMetadata.EsxVolumeExtents ?? new EsxVolumeExtentCollection())
                .OrderBy(x => x.StartSectorOffset)
                .ToArray();
            _bytesPerSector = volumeMetadata.BytesPerSector == 0 ? 512 : volumeMetadata.BytesPerSector;
            TotalSectorCapacity = (ulong)_extents.Sum(x => (decimal)x.SectorCount);
        }

        public ulong TotalSectorCapacity { get; private set; }

        public void Read(ulong sectorOffset, ulong sectorsToRead, IBuffer<byte> buffer)
        {
            Transfer(sectorOffset, sectorsToRead, buffer, _diskReaderWriter.Read);
        }

        public void Write(ulong sectorOffset, ulong sectorLength, IBuffer<byte> buffer)
        {
            Transfer(sectorOffset, sectorLength, buffer, _diskReaderWriter.Write);
        }

        public void Dispose()
        {
            _diskReaderWriter.Dispose();
        }

        private void Transfer(ulong sectorOffset, ulong sectorCount, IBuffer<byte> buffer, Action<ulong, ulong, IBuffer<byte>> diskOperation)
        {
            if (sectorOffset + sectorCount > TotalSectorCapacity)
            {
                throw new ArgumentOutOfRangeException(nameof(sectorCount), sectorOffset + sectorCount, "The range is beyond the end of the volume.");
            }

            ulong extentStartInVolume = 0;
            ulong done = 0;
            foreach (var extent in _extents)
            {
                if (done == sectorCount)
                {
                    break;
                }

                var extentSectors = extent.SectorCount;
                var current = sectorOffset + done;
                if (current < extentStartInVolume + extentSectors)
                {
                    var offsetInExtent = current - extentStartInVolume;
                    var count = Math.Min(extentSectors - offsetInExtent, sectorCount - done);
                    var diskOffset = extent.StartSectorOffset + offsetInExtent;
                    if (done == 0 && count == sectorCount)
                    {
                        diskOperation(diskOffset, count, buffer);
                    }
                    else
                    {
                        using (var part = new BufferPart(buffer, done * _bytesPerSector, count * _bytesPerSector))
                        {
                            diskOperation(diskOffset, count, part);
                        }
                    }

                    done += count;
                }

                extentStartInVolume += extentSectors;
            }
        }

        /// <summary>
        /// A part of another buffer's array; disposing it leaves the whole buffer alone.
        /// </summary>
        private sealed class BufferPart : IBuffer<byte>
        {
            private readonly IBuffer<byte> _buffer;
            private readonly uint _offset;
            private readonly int _length;

            public BufferPart(IBuffer<byte> buffer, ulong offset, ulong length)
            {
                _buffer = buffer;
                _offset = checked((uint)offset);
                _length = checked((int)length);
            }

            public byte[] Block
            {
                get { return _buffer.Block; }
            }

            public uint Length
            {
                get { return (uint)_length; }
            }

            public uint StartingOffset
            {
                get { return _buffer.StartingOffset + _offset; }
            }

            public IBuffer Pin(bool ownsBuffer = true)
            {
                return new PinnedPart(this);
            }

            public void Clear()
            {
                Array.Clear(Block, (int)StartingOffset, (int)Length);
            }

            public void Dispose()
            {
            }
        }

        private sealed class PinnedPart : IBuffer
        {
            private GCHandle _handle;
            private readonly BufferPart _part;

            public PinnedPart(BufferPart part)
            {
                _part = part;
                _handle = GCHandle.Alloc(part.Block, GCHandleType.Pinned);
            }

            public IntPtr Ptr
            {
                get { return _handle.AddrOfPinnedObject() + (int)_part.StartingOffset; }
            }

            public uint Size
            {
                get { return (uint)_part.Length; }
            }

            public void Dispose()
            {
                if (_handle.IsAllocated)
                {
                    _handle.Free();
                }
            }
        }
    }
}
