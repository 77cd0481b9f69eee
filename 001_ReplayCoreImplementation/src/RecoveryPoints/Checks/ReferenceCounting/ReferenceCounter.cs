using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// Implementation of reference counter which represents a set of file storages
    /// </summary>
    public sealed class ReferenceCounter : IDisposable
    {
        #region Static fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The placeholders are the volume id and the file system device id, giving one counter
        /// file per repository file.
        /// </summary>
        public const string FileNameFormat = "References-{0}-{1}.dat";

        // Concurrency control on calls to RegisterReferenceWithCheck, RegisterReference
        private static readonly object _referenceRegistersLock = new object();

        #endregion // Static fields

        #region Constructors

        public ReferenceCounter(IDvmRepositoryInternal repository, ReferenceStorageConfiguration configuration,
            IReferenceCountStorageFactory referenceCountStorageFactory)
        {
            _repository = repository;
            _referenceCountStorageFactory = referenceCountStorageFactory;
            StorageConfiguration = configuration;
            // Cluster location is rejected before any configuration is touched.
            if (StorageConfiguration.LocationMode == LocationMode.Cluster)
            {
                throw new NotImplementedException();
            }
            
            // The caller's list is replaced. One entry per repository file configuration is
            // rebuilt here on every construction.
            StorageConfiguration.FileStorageConfigurations.Clear();
            foreach (var spec in _repository.Configuration.FileConfigurations)
            {
                var curFS = new FileStorageConfiguration();
                string fileName = SafeFormatter.Format(CultureInfo.InvariantCulture,
                    ReferenceCounter.FileNameFormat, _repository.Volume.Descriptor.VolumeId, spec.FileSystemDeviceId);

                // Local mode puts each counter file next to that file's metadata. Any other mode
                // puts all of them in FileStoragesPath.
                string folder = configuration.LocationMode == LocationMode.Local
                    ? spec.Specification.MetadataPath
                    : configuration.FileStoragesPath;

                curFS.FileName = Path.Combine(folder, fileName);
                curFS.RepositoryFileDeviceId = (int)spec.FileSystemDeviceId;
                StorageConfiguration.FileStorageConfigurations.Add(curFS);
            }
        }

        #endregion // Constructors

        #region Properties

        public ReferenceStorageConfiguration StorageConfiguration { get; }

        public Exception LastError { get; private set; }

        #endregion // Properties

        #region IDisposable Members

        /// <summary>
        /// Initializes reference counter storage. 
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Files storages will be disposed by global Dispose()")]
        public void Initialize()
        {
            // The lock is static, so this also waits on counting in every other ReferenceCounter
            // instance.
            lock (_referenceRegistersLock)
            {
                // The array is indexed directly by FileSystemDeviceId, so each device id must be
                // at most the number of files. Slots with no file stay null.
                _fileStorages = new IReferenceFileStorage[_repository.Files.Count() + 1];

                // Initialize file storages
                foreach (IRepositoryFile repositoryFile in _repository.Files)
                {
                    // First throws if no configuration was built for this device id.
                    FileStorageConfiguration fileStorageConfig =
                        StorageConfiguration.FileStorageConfigurations.First(
                            x => x.RepositoryFileDeviceId == repositoryFile.Statistics.FileSystemDeviceId);
                    var fileStorage = _referenceCountStorageFactory.CreateStorage(repositoryFile, fileStorageConfig,
                        StorageConfiguration.FileAccessMode);
                    // Creates the zero-filled counter file and the invalid records bitmap. This
                    // must run before any read or write.
                    fileStorage.InitializeStorage();

                    _fileStorages[repositoryFile.Statistics.FileSystemDeviceId] = fileStorage;
                }
            }
        }

        /// <summary>
        /// Dispose reference counter
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Dispose shouldn't throw exceptions")]
        public void Dispose()
        {
            // Each storage is disposed on its own, so one failure is logged while the rest are
            // still disposed and their counter files deleted. A second Dispose does nothing.
            if (_fileStorages != null)
            {
                for (int i = 0; i < _fileStorages.Length; i++)
                {
                    try
                    {
                        if (_fileStorages[i] != null)
                        {
                            _fileStorages[i].Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "An error occurs when disposing file storage <{0}>", i);
                    }

                    _fileStorages[i] = null;
                }

                _fileStorages = null;
            }
        }

        #endregion // IDisposable Members

        #region ReferenceCounter members

        /// <summary>
        /// Checks if record with recordId alredy added to repository by external service
        /// and increments counter.
        /// </summary>
        /// <param name="recordId">Record identifier</param>
        /// <returns>True - if record alredy added to repo, otherwise - False</returns>
        public bool IsRegistered(ulong recordId)
        {
            lock (_referenceRegistersLock)
            {
                // Record id encodes id and offset in corresponding storage
                ulong key = recordId >> 52;
                // The top 12 bits select the storage and the low 52 bits are the record offset in
                // it. For example, 0x0010000000000007 gives storage 1, offset 7.
                ulong offset = (recordId & 0xFFFFFFFFFFFFFUL);

                ulong referenceCounter = _fileStorages[key].Read((long)offset);
                // A zero counter means the record has not been seen yet. It is left at zero and
                // false is returned.
                if (referenceCounter != 0)
                {
                    // Increment reference counter
                    ++referenceCounter;
                    _fileStorages[key].Write((long)offset, referenceCounter);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check record with specified record id is invalid
        /// </summary>
        /// <param name="recordId">Record id</param>
        /// <returns>True if record with specified id is marked as invalid</returns>
        public bool IsInvalid(ulong recordId)
        {
            lock (_referenceRegistersLock)
            {
                // Record id encodes id and offset in corresponding storage
                ulong key = recordId >> 52;
                ulong offset = (recordId & 0xFFFFFFFFFFFFFUL);

                return _fileStorages[key].IsInvalid(offset);
            }
        }

        /// <summary>
        /// Set record with specified record id to be invalid
        /// </summary>
        /// <param name="recordId">Record id</param>
        public void SetInvalid(ulong recordId)
        {
            lock (_referenceRegistersLock)
            {
                // Record id encodes id and offset in corresponding storage
                ulong key = recordId >> 52;
                ulong offset = (recordId & 0xFFFFFFFFFFFFFUL);

                try
                {
                    // Storage SetInvalid already grows the bitmap on overflow, so this catch is
                    // reached only when that growth fails as well.
                    _fileStorages[key].SetInvalid(offset);
                }
                catch (IndexOutOfRangeException)
                {
                    _logger.Warn(
                        "Cannot extend capacity of 'Invalid records bitmap' to offset value {0}. The record {1} will be read again for check.",
                        offset, recordId);
                    // Resetting the counter to zero makes IsRegistered report the record as
                    // unseen, so it gets checked again.
                    _fileStorages[key].Write((long) offset, 0);
                }
            }
        }

        /// <summary>
        /// Register multiple unique references and checks if any references to the specific record broken
        /// </summary>
        /// <param name="recordIds">Buffer with record ids</param>
        /// <param name="count">Count of record ids</param>
        /// <param name="metadataBuffer">Buffer with record metadata</param>
        /// <exception cref="InvalidReferenceCountsException">if attempt to reference record that was already referenced in a system more times than metadata says</exception>
        /// <remarks>Method is thread-safe</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Method shouldn't throw exception")]
        public void RegisterReferencesWithCheck(IBuffer<ulong> recordIds, uint count,
            IBuffer<RecordRawMetadata> metadataBuffer)
        {
            // This is thrown before the try, so a bad count is not recorded in LastError.
            if (recordIds.Length < count)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            try
            {
                // Records registered before a failure keep their incremented counts.
                for (int i = 0; i < count; ++i)
                {
                    // Record ids and metadata are paired by index, so metadataBuffer must hold at
                    // least count entries. Only recordIds is checked above.
                    RegisterReferenceWithCheck(recordIds.Block[i], metadataBuffer.Block[i].References);
                }
            }
            catch (Exception exc)
            {
                // LastError holds the most recent failure and is never cleared here.
                LastError = exc;

                _logger.ErrorException(exc, "Error registering references");
                throw;
            }
        }

        /// <summary>
        /// Register multiple unique references.
        /// </summary>
        /// <param name="recordIds">Buffer with record ids</param>
        /// <param name="count">Count of record ids</param>
        /// <remarks>Method is thread-safe</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Method shouldn't throw exception")]
        public void RegisterReferences(IBuffer<ulong> recordIds, uint count)
        {
            if (recordIds.Length < count)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            try
            {
                for (int i = 0; i < count; ++i)
                {
                    RegisterReference(recordIds.Block[i]);
                }
            }
            catch (Exception exc)
            {
                LastError = exc;

                _logger.ErrorException(exc, "Error registering references");
                throw;
            }
        }

        /// <summary>
        /// Increments counter by record identifier record and checks if any references to the specific record broken 
        /// </summary>
        /// <param name="recordId">Record identifier</param>
        /// <param name="metadataReferences">Record metadata</param>
        /// <exception cref="InvalidReferenceCountsException">if attempt to reference record that was already referenced in a system more times than metadata says</exception>
        /// <remarks>Method is thread-safe</remarks>
        public void RegisterReferenceWithCheck(ulong recordId, ulong metadataReferences)
        {
            lock (_referenceRegistersLock)
            {
                // Record id encodes id and offset in corresponding storage
                ulong key = recordId >> 52;
                ulong offset = (recordId & 0xFFFFFFFFFFFFFUL);

                ulong referenceCounter = _fileStorages[key].Read((long)offset);

                // Increment reference counter
                ++referenceCounter;
                // The check runs before the write, so a rejected reference leaves the stored count
                // unchanged. For example, if metadata allows 2 and 2 are stored, the next call
                // computes 3 and throws, and the count stays 2.
                if (referenceCounter > metadataReferences)
                {
                    throw new InvalidReferenceCountsException();
                }

                _fileStorages[key].Write((long)offset, referenceCounter);
            }
        }

        /// <summary>
        /// Increments counter by record identifier record.
        /// </summary>
        /// <param name="recordId">Record identifier</param>
        /// <remarks>Method is thread-safe</remarks>
        public void RegisterReference(ulong recordId)
        {
            lock (_referenceRegistersLock)
            {
                // Record id encodes id and offset in corresponding storage
                ulong key = recordId >> 52;
                ulong offset = (recordId & 0xFFFFFFFFFFFFFUL);

                ulong referenceCounter = _fileStorages[key].Read((long)offset);

                // Increment reference counter
                ++referenceCounter;

                // This works like RegisterReferenceWithCheck without the upper limit. Counts above
                // 65534 spill to the storage's in-memory dictionary.
                _fileStorages[key].Write((long)offset, referenceCounter);
            }
        }
        #endregion // ReferenceCounter members

        private readonly IReferenceCountStorageFactory _referenceCountStorageFactory;
        private readonly IDvmRepositoryInternal _repository;
        private IReferenceFileStorage[] _fileStorages;
    }
}
