/*
 * Implements the two-byte counter slots by seeking a FileStream and then reading or writing at the
 * byte offset. InitializeStorage must run before any other member: it has the base create the file
 * at full size, then opens the stream that every other member uses. Dispose closes the handle and
 * the stream before the base deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// Implementation of reference counter which represents a set of FileStream objects
    /// </summary>
    public sealed class FileStreamStorage : CombinedReferenceFileStorageBase
    {
        #region Fields

        private FileStream _fileStream;

        #endregion

        #region Constructor

        public FileStreamStorage(IRepositoryFile repositoryFile, FileStorageConfiguration configuration)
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

            // FileMode.Open needs the file to exist already, which is why base.InitializeStorage
            // runs first.
            _fileStream = new FileStream(FileStorageConfiguration.FileName, FileMode.Open);
        }

        public override long Length()
        {
            return _fileStream.Length;
        }

        /// <summary>
        /// Read value from storage by offset
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <returns>value</returns>
        public override ushort ReadInternal(long offset)
        {
            // The offset is in bytes; CombinedReferenceFileStorageBase passes the record offset
            // times two.
            _fileStream.Seek(offset, SeekOrigin.Begin);

            byte[] buffer = new byte[2];
            // BitConverter uses the machine's byte order here and in WriteInternal, so values
            // written by this class read back unchanged.
            _fileStream.Read(buffer, 0, buffer.Length);

            return BitConverter.ToUInt16(buffer, 0);
        }

        /// <summary>
        /// Writes reference counter to storage
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="value">Value</param>
        public override void WriteInternal(long offset, ushort value)
        {
            _fileStream.Seek(offset, SeekOrigin.Begin);
            byte[] buffer = BitConverter.GetBytes(value);
            _fileStream.Write(buffer, 0, buffer.Length);
        }

        public override void Flush()
        {
            _fileStream.Flush();
        }

        public override void CloseHandle()
        {
            // Skips a handle that is already closed, so calling this again, including the call
            // from Dispose, does nothing.
            if (_fileStream.SafeFileHandle != null && !_fileStream.SafeFileHandle.IsClosed)
            {
                _fileStream.SafeFileHandle.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_fileStream != null)
                {
                    // The handle and stream are released before base.Dispose runs, and
                    // base.Dispose deletes the file.
                    CloseHandle();
                    _fileStream.Dispose(); _fileStream = null;
                }
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
