/*
 * Base for a reference counter store tied to one repository file. It creates a backing file with
 * one TValue slot per record, keeps an in-memory bitmap of records marked invalid, and deletes the
 * file on dispose. Derived classes supply the raw value reads and writes and the handle work, and
 * they call InitializeStorage here before they open the file. Bitmap access goes through one lock
 * shared by all instances with the same TValue, and Dispose deletes the file only after
 * initialization has run.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    public abstract class ReferenceFileStorageBase<TValue> : IReferenceFileStorage where TValue : struct
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// This is a static field of a generic type, so one lock is shared by every instance with
        /// the same TValue.
        /// </summary>
        private static readonly object _bitmapLock = new object();
        private Bitmap _invalidRecordsBitmap;

        private const ulong MinLocalRecordId = 5;

        #region Fields

        private IRepositoryFile _repositoryFile;
        private bool _isInitialized;

        #endregion //Fields

        protected ReferenceFileStorageBase(IRepositoryFile repositoryFile, FileStorageConfiguration fileStorageConfiguration)
        {
            _repositoryFile = repositoryFile;
            FileStorageConfiguration = fileStorageConfiguration;
        }

        public IRepositoryFile RepositoryFile
        {
            get { return _repositoryFile; }
        }

        /// <summary>
        /// Maximum record id which supported by reference counter.
        /// </summary>
        protected ulong MaxRecordId
        {
            // Adds 5 to the file's total record count, so a file with 1000 records gives 1005.
            get { return RepositoryFile.Statistics.TotalRecords + MinLocalRecordId; }
        }

        protected FileStorageConfiguration FileStorageConfiguration { get; set; }

        #region ReferenceCounterFileStorage members

        /// <summary>
        /// Initializes reference counter storage.
        /// </summary>
        public virtual void InitializeStorage()
        {
            if (!_isInitialized)
            {
                // One TValue per record offset: for ushort and a MaxRecordId of 1005, the file is
                // 2010 bytes.
                var fileSize = ((long)MaxRecordId) * Marshal.SizeOf(typeof(TValue));
                _logger.Info("Initializing reference counter storage. File '{0}' with size {1} bytes.",
                    FileStorageConfiguration.FileName, fileSize);

                CreateEmptyFileWithSize(FileStorageConfiguration.FileName, fileSize);

                // The bitmap is sized from allocated records, not total records, so its range can
                // differ from the file's range; SetInvalid grows it on demand.
                ulong capacity = (RepositoryFile.Statistics.AllocatedRecords + MinLocalRecordId);
                _logger.Info("Initializing invalid records bitmap with size {0} bytes.", capacity);

                if (capacity > int.MaxValue)
                {
                    _logger.Info("Capacity of bitmap should not be more than int max value (2Gb).");
                    capacity = int.MaxValue;
                }

                // The flag is set under the same lock as the bitmap, and only after the file has
                // been created.
                lock (_bitmapLock)
                {
                    _invalidRecordsBitmap = new Bitmap(capacity);
                    _isInitialized = true;
                }
            }
        }

        public abstract ulong Read(long offset);

        public abstract void Write(long offset, ulong value);

        public abstract TValue ReadInternal(long offset);

        public abstract long Length();

        public abstract void WriteInternal(long offset, TValue value);

        #endregion

        public abstract void Flush();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsInvalid(ulong offset)
        {
            lock (_bitmapLock)
            {
                // Offsets outside the bitmap read as not invalid instead of throwing.
                try
                {
                    return _invalidRecordsBitmap.GetAt(offset);
                }
                catch (IndexOutOfRangeException)
                {
                    return false;
                }
            }
        }

        public virtual void SetInvalid(ulong offset)
        {
            lock (_bitmapLock)
            {
                try
                {
                    _invalidRecordsBitmap.SetAt(offset, true);
                }
                catch (IndexOutOfRangeException)
                {
                    // An offset past the end resizes the bitmap and then sets the bit again; an
                    // exception from this retry reaches the caller.
                    _invalidRecordsBitmap.Resize(offset);
                    _invalidRecordsBitmap.SetAt(offset, true);
                }
            }
        }

        public abstract void CloseHandle();

        protected virtual void Dispose(bool disposing)
        {
            // Runs only after initialization, so a second Dispose, or a storage that was never
            // initialized, deletes nothing; derived overrides close their handles before calling
            // this.
            if (_isInitialized)
            {
                // Delete file with reference counters
                File.Delete(FileStorageConfiguration.FileName);

                lock (_bitmapLock)
                {
                    _invalidRecordsBitmap = null;
                    _isInitialized = false;
                }
            }
        }

        protected void CheckOffset(long offset)
        {
            // An offset equal to MaxRecordId still passes; only larger values throw.
            if (offset > (long)MaxRecordId)
            {
                throw new ArgumentOutOfRangeException(
                    "offset", offset.ToString(CultureInfo.InvariantCulture));
            }
        }

        #region Private members

        private static void CreateEmptyFileWithSize(string fileName, long size)
        {
            var folder = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Any existing file is deleted first, so counters from an earlier run are not kept.
            if (File.Exists(fileName)) File.Delete(fileName);

            using (var dest = File.Create(fileName))
            {
                // Sets the length without writing any data, which gives the file its full size in
                // one step.
                dest.SetLength(size);
                dest.Flush();
            }
        }

        #endregion
    }
}
