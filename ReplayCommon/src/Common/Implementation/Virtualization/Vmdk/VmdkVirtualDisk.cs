/*
 * Wraps one virtual disk opened through a VDDK connection and keeps up to two lazily opened
 * handles. One handle is for the snapshot path (Target and Any) and one is for the base path
 * (Base). Every read, write and property goes through GetHandle, which opens the needed handle
 * under a lock on first use and shares a single handle when both paths name the same file. Reads
 * and writes check the buffer first, then pass straight to the library. Dispose closes the handles
 * once, snapshot before base, and any later access throws ObjectDisposedException.
 */
using System;
using System.Globalization;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// A virtual disk on the virtual disk library: each target (the snapshot's disk, the base disk) is opened on first
    /// use through the connection, and closed when this object is disposed.
    /// </summary>
    public sealed class VmdkVirtualDisk : IVmdkVirtualDisk
    {
        /// <summary>
        /// The library always reads and writes in sectors of this size.
        /// </summary>
        public const ulong DefaultSectorSize = 512;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards both handle fields and the disposed flag, so opening and disposing never
        /// interleave; opens run while it is held.
        /// </summary>
        private readonly object _gate = new object();
        private readonly IVddkConnection _connection;
        private readonly string _basePath;
        private readonly string _snapshotPath;
        private readonly OpenFlags _openFlags;
        private IVddkDiskHandle _targetHandle;
        private IVddkDiskHandle _baseHandle;
        private bool _disposed;

        public VmdkVirtualDisk(IVddkConnection connection, string basePath, string snapshotPath, OpenFlags openFlags)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentNullException(nameof(basePath));
            }

            _connection = connection;
            _basePath = basePath;
            // Without a snapshot path the target is the base disk itself, so Target and Base
            // resolve to one shared handle in GetHandle.
            _snapshotPath = string.IsNullOrEmpty(snapshotPath) ? basePath : snapshotPath;
            _openFlags = openFlags;
        }

        public ulong SectorSize
        {
            get { return DefaultSectorSize; }
        }

        public ulong CapacityInSectors
        {
            // Queried from the library on each read, opening the target handle first if it isn't
            // open yet.
            get { return _connection.VddkApi.GetDiskInfo(GetHandle(VirtualDiskTarget.Target)).CapacityInSectors; }
        }

        public string TransportMode
        {
            get { return _connection.VddkApi.GetTransportMode(GetHandle(VirtualDiskTarget.Target)); }
        }

        public void BeginBatch(VirtualDiskTarget target)
        {
            // Only opens the handle ahead of time, so later reads and writes don't pay for the
            // open.
            GetHandle(target);
        }

        public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorCount, ulong sectorSize, IBuffer<byte> buffer)
        {
            // Example: 8 sectors of 512 bytes need a buffer of at least 4096 bytes; a larger
            // buffer is accepted.
            CheckBuffer(sectorCount, sectorSize, buffer);
            _connection.VddkApi.Read(GetHandle(target), sectorOffset, sectorCount, buffer);
        }

        public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorCount, ulong sectorSize, IBuffer<byte> buffer)
        {
            CheckBuffer(sectorCount, sectorSize, buffer);
            _connection.VddkApi.Write(GetHandle(target), sectorOffset, sectorCount, buffer);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The snapshot's disk is closed before the base disk it depends on.
                var target = _targetHandle;
                var baseHandle = _baseHandle;
                // Fields are cleared before disposal, so a handle that throws while closing is
                // never disposed a second time.
                _targetHandle = null;
                _baseHandle = null;
                try
                {
                    if (target != null)
                    {
                        target.Dispose();
                    }
                }
                finally
                {
                    // Skipped when both fields held the same shared handle, which the target
                    // disposal already closed; the finally block still closes the base when the
                    // target throws.
                    if (baseHandle != null && !ReferenceEquals(baseHandle, target))
                    {
                        baseHandle.Dispose();
                    }
                }
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[VMDK '{0}' snapshot '{1}']", _basePath, _snapshotPath);
        }

        private static void CheckBuffer(ulong sectorCount, ulong sectorSize, IBuffer<byte> buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (sectorSize != DefaultSectorSize)
            {
                throw new ArgumentOutOfRangeException(nameof(sectorSize), sectorSize, "The virtual disk library works in 512-byte sectors.");
            }

            if ((ulong)buffer.Length < sectorCount * sectorSize)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The buffer of {0} bytes cannot hold {1} sectors.", buffer.Length, sectorCount), nameof(buffer));
            }
        }

        private IVddkDiskHandle GetHandle(VirtualDiskTarget target)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }

                if (target == VirtualDiskTarget.Base)
                {
                    if (_baseHandle == null)
                    {
                        // Paths compare case-insensitively; when they match and the target is
                        // already open, the base reuses that handle instead of opening the file
                        // twice.
                        _baseHandle = string.Equals(_basePath, _snapshotPath, StringComparison.OrdinalIgnoreCase) && _targetHandle != null
                            ? _targetHandle
                            : Open(_basePath);
                    }

                    return _baseHandle;
                }

                // Target and Any both resolve to the snapshot handle.
                if (_targetHandle == null)
                {
                    _targetHandle = string.Equals(_basePath, _snapshotPath, StringComparison.OrdinalIgnoreCase) && _baseHandle != null
                        ? _baseHandle
                        : Open(_snapshotPath);
                }

                return _targetHandle;
            }
        }

        private IVddkDiskHandle Open(string path)
        {
            _logger.Debug("Opening virtual disk '{0}' through {1}", path, _connection);
            // Not cancellable: the open runs to completion while the lock is held.
            return _connection.VddkApi.Open(_connection, path, _openFlags, CancellationToken.None);
        }
    }
}
