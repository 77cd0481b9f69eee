/*
 * Implements the two-byte counter slots over a memory-mapped view of the file the base class
 * creates, so reads and writes are memory accesses at byte offsets. InitializeStorage must run
 * first: it has the base create the file at full size, then maps the file and opens one view over
 * the whole mapping. Every other member uses that view. Dispose releases the view, then the
 * mapping, and then lets the base delete the file.
 */
using System.IO;
using Replay.Core.Contracts.Repositories;
using System.IO.MemoryMappedFiles;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// Implementation of reference counter which represents a set of MemoryMappedFile objects
    /// </summary>
    public sealed class MemoryMappedFileStorage : CombinedReferenceFileStorageBase
    {
        #region Fields

        private MemoryMappedFile _memoryMappedFile;
        private MemoryMappedViewAccessor _memoryMappedViewAccessor;

        #endregion

        #region Constructor

        public MemoryMappedFileStorage(IRepositoryFile repositoryFile, FileStorageConfiguration configuration)
            : base(repositoryFile, configuration)
        {
        }

        #endregion

        #region ReferenceCounterFileStorage members

        /// <summary>
        /// Initializes reference counter storage.
        /// </summary>
        public override void InitializeStorage()
        {
            base.InitializeStorage();

            // The file already has its final size at this point, and the mapping takes its size
            // from the file, so the view covers every slot the base sized it for.
            _memoryMappedFile = MemoryMappedFile.CreateFromFile(
                FileStorageConfiguration.FileName, FileMode.Open);
            _memoryMappedViewAccessor = _memoryMappedFile.CreateViewAccessor();
        }

        public override long Length()
        {
            return _memoryMappedViewAccessor.Capacity;
        }

        /// <summary>
        /// Read value from storage by offset
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <returns>value</returns>
        public override ushort ReadInternal(long offset)
        {
            // The offset is a byte offset, which is the record offset times two as passed by
            // CombinedReferenceFileStorageBase.
            return _memoryMappedViewAccessor.ReadUInt16(offset);
        }

        /// <summary>
        /// Writes reference counter to storage
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="value">Value</param>
        public override void WriteInternal(long offset, ushort value)
        {
            _memoryMappedViewAccessor.Write(offset, value);
        }

        public override void Flush()
        {
            // Pushes changed pages of the view out to the mapped file.
            _memoryMappedViewAccessor.Flush();
        }

        public override void CloseHandle()
        {
            if (!_memoryMappedViewAccessor.SafeMemoryMappedViewHandle.IsClosed)
            {
                _memoryMappedViewAccessor.SafeMemoryMappedViewHandle.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The view is disposed before the mapping it was created from.
                if (_memoryMappedViewAccessor != null)
                {
                    _memoryMappedViewAccessor.Dispose();
                    _memoryMappedViewAccessor = null;
                }

                if (_memoryMappedFile != null)
                {
                    _memoryMappedFile.Dispose();
                    _memoryMappedFile = null;
                }
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
