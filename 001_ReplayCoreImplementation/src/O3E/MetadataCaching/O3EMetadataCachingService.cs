using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DatabaseClient.Contracts.DatabaseClient;
using DatabaseClient.Implementation.DatabaseClient;
using Replay.Common.DatabaseClients.Phantom.O3EVeryShortSnapshotDescription;
using Replay.Common.DatabaseClients.Phantom.VolumeImageHeader;
using Replay.Common.DatabaseClients.Phantom.VolumeImageHeaderLight;
using Replay.Common.Ioc;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.DR;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Data.SQLite;
using Replay.Common.DatabaseClients.Phantom.O3EVolumeSnapshotSpecification;

namespace Replay.Core.Implementation.O3E.MetadataCaching
{
    /// <summary>
    /// Local database cache of snapshot metadata for one repository, plus per-device snapshot
    /// creation states. Lookups and adds swallow database errors and return null or do nothing, so
    /// callers fall back to reading repository files. Deletes, creation-state updates and the bulk
    /// reads let errors reach the caller.
    /// </summary>
    public class O3EMetadataCachingService : IO3EMetadataCachingService, IDisposable
    {
        #region Consts
        
        /// <summary>
        /// Snapshot names have the form "agentId#driverVolumeId#epoch", so they split into exactly
        /// three parts.
        /// </summary>
        private const int ClusterKeyPartsCount = 3;
        private const string AccessDisposedMetadataCacheMessage = "An attempt was made to access disposed metadata cache";
        #endregion Consts

        #region Private Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Repository path: never null after construction. A null argument is replaced by a default
        /// O3ERepositoryPath.
        /// </summary>
        private readonly O3ERepositoryPath _repositoryPath;
        private readonly IDatabaseClientProvider _databaseClientProvider = new DatabaseClientProvider();
        private readonly string _repositoryId;
        private readonly IConfigurationService _baseConfigurationService;        
        private IDatabaseClient<O3EVolumeSnapshotSpecification> _specificationDatabaseClient;
        private IDatabaseClient<VolumeImageHeader> _volumeImageHeaderDatabaseClient;
        private IDatabaseClient<VolumeImageHeaderLight> _volumeImageHeaderLightDatabaseClient;
        private IDatabaseClient<O3EVeryShortSnapshotDescription> _databaseClientForDefaultDevice;
        /// <summary>
        /// Stays null when the repository has no encrypted path, so every use of this field checks
        /// for null or for encryption.
        /// </summary>
        private IDatabaseClient<O3EVeryShortSnapshotDescription> _databaseClientForEncryptedDevice;
        
        /// <summary>
        /// Set only after TeardownClients finishes. If teardown throws, the instance still counts
        /// as not disposed.
        /// </summary>
        private bool _disposed;
       
        #endregion Private Fields

        #region CommonServicesMethods
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        public O3EMetadataCachingService(string repositoryId, O3ERepositoryPath repositoryPath, IConfigurationService baseConfigurationService = null)
        {
            // Fields are assigned before InitializeClients because the clients are built from
            // _repositoryId, _repositoryPath and the configuration service. Any failure while
            // opening clients is thrown out of the constructor.
            _repositoryId = repositoryId;
            _baseConfigurationService = baseConfigurationService;
            _repositoryPath = repositoryPath ?? new O3ERepositoryPath();
            if (_baseConfigurationService == null)
            {
                _baseConfigurationService = Container.Current.Resolve<IConfigurationService>();
            }
            InitializeClients();
        }

        #endregion CommonServicesMethods
        
        #region IO3EPhantomMetadataCachingService

        /// <summary>
        /// Returns null when disposed, when the name is not cached, or when the query fails. A null
        /// result therefore means "read from the repository". The key is built outside the try, so
        /// a bad name throws to the caller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public O3EVolumeSnapshotSpecification GetVolumeSnapshotSpecification(string snapshotName)
        {
            if(_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return null;
            }
            IKey key = GetSpecificationKey(snapshotName);
            try
            {
                O3EVolumeSnapshotSpecification value = _specificationDatabaseClient.SelectByKey(key);
                return value;
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
                return null;
            }
        }

        /// <summary>
        /// The key comes from parsing the snapshot name. A name without three '#'-separated parts
        /// throws InvalidDataException, and a bad GUID or epoch throws FormatException. Both happen
        /// outside the try and reach the caller instead of returning null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public VolumeImageHeader GetVolumeImageHeader(string snapshotName)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return null;
            }
            // Example: "agentGuid#volumeGuid#42" gives a header key of (volumeGuid, 42,
            // agentGuid).
            IKey key = GetVolumeImageHeaderKey(snapshotName);
            try
            {
                VolumeImageHeader value = _volumeImageHeaderDatabaseClient.SelectByKey(key);
                return value;
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
                return null;
            }
        }
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public VolumeImageHeaderLight GetVolumeImageHeaderLight(string snapshotName)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return null;
            }
            // Parsed the same way as the full header key, with the same exceptions for malformed
            // names.
            IKey key = GetVolumeImageHeaderLightKey(snapshotName);
            try
            {
                VolumeImageHeaderLight value = _volumeImageHeaderLightDatabaseClient.SelectByKey(key);
                return value;
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
                return null;
            }
        }
        
        /// <summary>
        /// Failures are only logged, so the cached header can fall behind the repository copy
        /// without the caller knowing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void UpdateVolumeImageHeader(VolumeImageHeader volumeImageHeader)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                _volumeImageHeaderDatabaseClient.Update(volumeImageHeader);
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void UpdateVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                _volumeImageHeaderLightDatabaseClient.Update(volumeImageHeaderLight);
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void UpdateSpecification(O3EVolumeSnapshotSpecification specification)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                _specificationDatabaseClient.Update(specification);
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "Error during query execution. Will read data from repository.");
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during metadata cache query. Will read data from repository.");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void AddVolumeImageHeader(VolumeImageHeader volumeImageHeader)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                // Inserts only when no record exists for (volume id, epoch, agent id). A duplicate
                // add leaves the existing record unchanged rather than overwriting it. Use
                // UpdateVolumeImageHeader to change a cached header.
                if (_volumeImageHeaderDatabaseClient.SelectByKey(
                    new VolumeImageHeaderKeyField(volumeImageHeader.ReplayInfo.Id,
                        volumeImageHeader.ReplayInfo.Number,
                        volumeImageHeader.Metadata.AgentId)) != null)
                {
                    return;
                }
                _volumeImageHeaderDatabaseClient.Insert(volumeImageHeader);
            }
            catch (SQLiteException squelEx)
            {
                // Placeholders follow argument order: {0} volume id, {1} epoch, {2} agent id.
                _logger.WarnException(squelEx,
                    "SQLite error during adding new volume image header light. Agent ID: {2}, Volume ID: {0} Epoch: {1}.",
                    volumeImageHeader.ReplayInfo.Id,
                    volumeImageHeader.ReplayInfo.Number,
                    volumeImageHeader.Metadata.AgentId);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during adding new volume image header light. Agent ID: {2}, Volume ID: {0} Epoch: {1}.",
                        volumeImageHeader.ReplayInfo.Id,
                        volumeImageHeader.ReplayInfo.Number,
                        volumeImageHeader.Metadata.AgentId);
            }
        }
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void AddVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                // Same duplicate rule as for full headers: an existing record for the key is kept
                // as it is.
                if (_volumeImageHeaderLightDatabaseClient.SelectByKey(
                    new VolumeImageHeaderLightKeyField(volumeImageHeaderLight.ReplayInfo.Id, 
                                                        volumeImageHeaderLight.ReplayInfo.Number,
                                                        volumeImageHeaderLight.AgentId))
                    != null)
                {
                    return;
                }
                _volumeImageHeaderLightDatabaseClient.Insert(volumeImageHeaderLight);
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "SQLite error during adding new volume image header light. Agent ID: {2}, Volume ID: {0} Epoch: {1}.",
                    volumeImageHeaderLight.ReplayInfo.Id,
                    volumeImageHeaderLight.ReplayInfo.Number,
                    volumeImageHeaderLight.AgentId);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during adding new volume image header light. Agent ID: {2}, Volume ID: {0} Epoch: {1}.",
                        volumeImageHeaderLight.ReplayInfo.Id,
                        volumeImageHeaderLight.ReplayInfo.Number,
                        volumeImageHeaderLight.AgentId);
            }
        }
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want database failure to block work of all repo, let it work with files.")]
        public void AddSpecification(O3EVolumeSnapshotSpecification specification)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            try
            {
                // Specifications are keyed by snapshot name alone. A second add with the same name
                // is ignored.
                if (_specificationDatabaseClient.SelectByKey(new O3EVolumeSnapshotSpecificationKeyField(specification.Name)) != null)
                {
                    return;
                }
                _specificationDatabaseClient.Insert(specification);
            }
            catch (SQLiteException squelEx)
            {
                _logger.WarnException(squelEx,
                    "SQLite error during adding new volume image specification. Snapshot name: {0}.",
                    specification.Name);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                        "General error during adding new volume image specification. Snapshot name: {0}.",
                        specification.Name);
            }
        }
        
        public void OnNewVolumeSnapshotCreated(O3EVolumeSnapshotSpecification specification, VolumeImageHeader volumeImageHeader)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            // Each add catches its own errors, so a failed header insert still lets the
            // specification be added. Light headers are not added here.
            AddVolumeImageHeader(volumeImageHeader);
            AddSpecification(specification);
        }

        public void OnVolumeSnapshotDeleted(O3EVolumeSnapshotSpecification specification, VolumeImageHeader volumeImageHeader, VolumeImageHeaderLight volumeImageHeaderLight)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            // Null arguments are skipped, so a caller can remove any subset of the three records.
            // Database errors are not caught here and reach the caller.
            if (specification != null)
            {
                _specificationDatabaseClient.Remove(specification);
            }
            if (volumeImageHeader != null)
            {
                _volumeImageHeaderDatabaseClient.Remove(volumeImageHeader);
            }
            if (volumeImageHeaderLight != null)
            {
                _volumeImageHeaderLightDatabaseClient.Remove(volumeImageHeaderLight);
            }
        }

        public void OnVolumeSnapshotsDeleted(IEnumerable<O3EVolumeSnapshotSpecification> specifications, IEnumerable<VolumeImageHeader> volumeImageHeaders, IEnumerable<VolumeImageHeaderLight> volumeImageHeadersLight)
        {
            if (_disposed)
            {
                _logger.Error(AccessDisposedMetadataCacheMessage);
                return;
            }
            // ToArray throws ArgumentNullException for a null sequence, so all three sequences
            // must be non-null (empty is fine). An exception in one RemoveRange leaves the later
            // tables untouched.
            _specificationDatabaseClient.RemoveRange(specifications.ToArray());
            _volumeImageHeaderDatabaseClient.RemoveRange(volumeImageHeaders.ToArray());
            _volumeImageHeaderLightDatabaseClient.RemoveRange(volumeImageHeadersLight.ToArray());
        }
        
        /// <summary>
        /// No disposed check. After Dispose the client fields are null, so the internal clear does
        /// nothing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why this CA rule is still enabled in out projects full of genreal try-catch blocks?")]
        public void DropMetadataCache()
        {
            try
            {
                // Clears all five tables in place. The first failure stops the clearing and
                // switches to the fallback below.
                DropMetadataCacheInternal();
            }
            catch (Exception)
            {
                // Fallback: DeleteMetadataCache runs, then InitializeClients reassigns and reopens
                // every client so the service stays usable. Exceptions from the fallback are not
                // caught.
                DeleteMetadataCache();
                InitializeClients();
            }
        }
        
        /// <summary>
        /// Closes every client and deletes the folders of their databases. The service holds no
        /// clients afterwards until InitializeClients runs again.
        /// </summary>
        public void DeleteMetadataCache()
        {
            var defaultDeviceDatabasePath = _databaseClientForDefaultDevice?.Configuration.DatabasePath;
            var encryptedDeviceDatabasePath = _databaseClientForEncryptedDevice?.Configuration.DatabasePath;
            var specificationCacheDatabasePath = _specificationDatabaseClient?.Configuration.DatabasePath;
            var headerCacheDatabasePath = _volumeImageHeaderDatabaseClient?.Configuration.DatabasePath;
            var headerLightCacheDatabasePath = _volumeImageHeaderLightDatabaseClient?.Configuration.DatabasePath;
            TeardownClients();
            DeleteCacheDirectories(defaultDeviceDatabasePath, encryptedDeviceDatabasePath, specificationCacheDatabasePath,
                headerCacheDatabasePath, headerLightCacheDatabasePath);
        }

        #endregion IO3EPhantomMetadataCachingService

        #region Additional functions
        
        public void UpdateVeryShortSnapshotDescription(Guid agentId, Guid driverVolumeId,
            uint epochNumber,O3EVolumeSnapshotCreationState state, IO3EDevice device)
        {
            if (_disposed)
            {
                _logger.Error("An attempt was made to access disposed snapshot creation states cache");
                return;
            }
            // Throws ArgumentException for a device that is neither the default device nor, with
            // encryption on, the encrypted device. None of the database work here is wrapped in
            // try/catch.
            IDatabaseClient<O3EVeryShortSnapshotDescription> deviceClient = GetDatabaseClientForDevice(device);
            // Same "agentId#driverVolumeId#epoch" layout that GetVolumeImageHeaderKey parses.
            // Epoch is formatted with the invariant culture so the text does not depend on the
            // machine locale.
            string snapshotName = String.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", agentId, 
                driverVolumeId, epochNumber);
            IKey key = CreateKeyForSnapshotName(snapshotName);
            O3EVeryShortSnapshotDescription description = deviceClient.SelectByKey(key);
            if (description != null)
            {
                // Reaching Mounted removes the existing record instead of storing the state.
                if (state == O3EVolumeSnapshotCreationState.Mounted)
                {
                    deviceClient.Remove(description);
                }
                else
                {
                    description.CreationState = state;
                    deviceClient.Update(description);
                }
            }
            else
            {
                // With no existing record, a new one is inserted with the given state, even when
                // that state is Mounted.
                description = new O3EVeryShortSnapshotDescription
                {
                    AgentId = agentId,
                    DriverVolumeId = driverVolumeId,
                    Epoch = epochNumber,
                    Name = snapshotName,
                    CreationState = state
                };
                deviceClient.Insert(description);
            }
        }

        public uint GetSnapshotsCountInDevice(IO3EDevice device)
        {
            // A null device gives 0, the same result as a device with no recorded snapshots.
            if (device == null || _disposed)
            {
                if (_disposed)
                {
                    _logger.Error("An attempt was made to access disposed snapshot creation states cache");
                }
                return 0;
            }
            IDatabaseClient<O3EVeryShortSnapshotDescription> deviceClient = GetDatabaseClientForDevice(device);
            // The row count from the client is cast to uint.
            return (uint) deviceClient.Count();
        }

        public IList<O3EVeryShortSnapshotDescription> GetSnapshotDescriptions(IO3EDevice device)
        {
            // Returns null, not an empty list, for a null device or after Dispose, so callers must
            // check for null.
            if (device == null || _disposed)
            {
                if (_disposed)
                {
                    _logger.Error("An attempt was made to access disposed snapshot creation states cache");
                }
                return null;
            }
            IDatabaseClient<O3EVeryShortSnapshotDescription> deviceClient = GetDatabaseClientForDevice(device);
            // Null entries returned by the client are dropped.
            return deviceClient.SelectAll().Where(x => x != null).ToList();
        }

        /// <summary>
        /// No disposed check: after Dispose the client field is null and this call throws. The same
        /// applies to the two methods below.
        /// </summary>
        public IList<O3EVolumeSnapshotSpecification> GetSnapshotSpecifications()
        {
            return _specificationDatabaseClient.SelectAll().Where(x => x != null).ToList();
        }

        public IList<VolumeImageHeaderLight> GetSnapshotHeadersLight()
        {
            return _volumeImageHeaderLightDatabaseClient.SelectAll().Where(x => x != null).ToList();
        }
        
        public IList<VolumeImageHeader> GetSnapshotHeaders()
        {
            return _volumeImageHeaderDatabaseClient.SelectAll().Where(x => x != null).ToList();
        }

        public void DropSnapshotCreationsStatesCache(IO3EDevice device)
        {
            // Clears only the given device's creation-state table. The metadata tables are left as
            // they are.
            if (device == null || _disposed)
            {
                if (_disposed)
                {
                    _logger.Error("An attempt was made to access disposed snapshot creation states cache");
                }
                return;
            }
            IDatabaseClient<O3EVeryShortSnapshotDescription> deviceClient = GetDatabaseClientForDevice(device);
            deviceClient.RemoveAll();
        }

        #endregion Additional functions

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// There is no finalizer, so only the disposing path releases anything. Repeated calls do
        /// nothing once _disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    TeardownClients();
                    _disposed = true;
                }
            }
        }

        #endregion IDisposable
        
        #region Internal code
        
        /// <summary>
        /// Each table is checked for null because the encrypted-device client exists only with
        /// encryption on, and all clients are null after teardown.
        /// </summary>
        private void DropMetadataCacheInternal()
        {
            if (_volumeImageHeaderDatabaseClient != null)
            {
                _volumeImageHeaderDatabaseClient.RemoveAll();
            }
            if (_volumeImageHeaderLightDatabaseClient != null)
            {
                _volumeImageHeaderLightDatabaseClient.RemoveAll();
            }
            if (_specificationDatabaseClient != null)
            {
                _specificationDatabaseClient.RemoveAll();
            }
            if (_databaseClientForDefaultDevice != null)
            {
                _databaseClientForDefaultDevice.RemoveAll();
            }
            if (_databaseClientForEncryptedDevice != null)
            {
               _databaseClientForEncryptedDevice.RemoveAll();
            }
        }

        /// <summary>
        /// Each field is set to null after disposal, so a repeated teardown skips clients that were
        /// already released.
        /// </summary>
        private void TeardownClients()
        {
            if (_volumeImageHeaderDatabaseClient != null)
            {
                _volumeImageHeaderDatabaseClient.Dispose();
                _volumeImageHeaderDatabaseClient = null;
            }
            if (_volumeImageHeaderLightDatabaseClient != null)
            {
                _volumeImageHeaderLightDatabaseClient.Dispose();
                _volumeImageHeaderLightDatabaseClient = null;
            }
            if (_specificationDatabaseClient != null)
            {
                _specificationDatabaseClient.Dispose();
                _specificationDatabaseClient = null;
            }
            if (_databaseClientForDefaultDevice != null)
            {
                _databaseClientForDefaultDevice.Dispose();
                _databaseClientForDefaultDevice = null;
            }
            if (_databaseClientForEncryptedDevice != null)
            {
                _databaseClientForEncryptedDevice.Dispose();
                _databaseClientForEncryptedDevice = null;
            }
        }

        /// <summary>
        /// Each directory is deleted recursively only if it exists, so missing directories are not
        /// an error. The encrypted-device directory is touched only while encryption is enabled.
        /// </summary>
        private void DeleteCacheDirectories(string defaultDeviceDatabasePath,
            string encryptedDeviceDatabasePath,
            string specificationCacheDatabasePath,
            string headerCacheDatabasePath,
            string headerLightCacheDatabasePath)
        {
            if (Directory.Exists(defaultDeviceDatabasePath))
            {
                Directory.Delete(defaultDeviceDatabasePath, true);
            }
            if (IsEncryptionEnabled() && Directory.Exists(encryptedDeviceDatabasePath))
            {
                Directory.Delete(encryptedDeviceDatabasePath, true);
            }
            if (Directory.Exists(specificationCacheDatabasePath))
            {
                Directory.Delete(specificationCacheDatabasePath, true);
            }
            if (Directory.Exists(headerCacheDatabasePath))
            {
                Directory.Delete(headerCacheDatabasePath, true);
            }
            if (Directory.Exists(headerLightCacheDatabasePath))
            {
                Directory.Delete(headerLightCacheDatabasePath, true);
            }
        }
        
        private IDatabaseClient<O3EVeryShortSnapshotDescription> GetDatabaseClientForDevice(IO3EDevice device)
        {
            // Matching uses the device name with ordinal, case-sensitive equality. The default
            // device is checked first.
            if (device.Name == _repositoryPath.DefaultDeviceName())
            {
                return _databaseClientForDefaultDevice;
            }
            // The encrypted device is accepted only while encryption is enabled. Otherwise its
            // name falls through to the exception.
            if (IsEncryptionEnabled() && device.Name == _repositoryPath.EncryptedDeviceName())
            {
                return _databaseClientForEncryptedDevice;
            }
            throw new ArgumentException(O3ELocalization.InvalidDevice, "device");
        }
        
        private bool IsEncryptionEnabled()
        {
            // Encryption counts as enabled when the repository path has a non-null, non-empty
            // encrypted location.
            return !string.IsNullOrEmpty(_repositoryPath.Encrypted);
        }
        
        private void InitializeClients()
        {
            // This adjuster is built from the repository id alone and is shared by the
            // specification, header and light header clients.
            DatabaseClientConfigurationAdjuster configurationAdjuster = 
                new DatabaseClientConfigurationAdjuster(_repositoryId);
            try
            {
                _specificationDatabaseClient = 
                    _databaseClientProvider.GetClient<O3EVolumeSnapshotSpecification>(_baseConfigurationService, 
                    configurationAdjuster, null);
                _specificationDatabaseClient.OpenConnection();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to create client for specifications.");
                // The exception is logged and rethrown, so construction or the DropMetadataCache
                // fallback fails.
                throw;
            }

            try
            {
                // Full and light headers pass the same name to GetClient, while specifications
                // pass null.
                _volumeImageHeaderDatabaseClient =
                    _databaseClientProvider.GetClient<VolumeImageHeader>(_baseConfigurationService,
                                                                configurationAdjuster, "R3PhantomMetadataCache");
                _volumeImageHeaderDatabaseClient.OpenConnection();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to create client for image headers.");
                throw;
            }

            try
            {
                _volumeImageHeaderLightDatabaseClient =
                    _databaseClientProvider.GetClient<VolumeImageHeaderLight>(_baseConfigurationService,
                        configurationAdjuster, "R3PhantomMetadataCache");
                _volumeImageHeaderLightDatabaseClient.OpenConnection();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to create client for light image headers.");
                throw;
            }

            try
            {
                // Device clients get an adjuster that also carries the device name, so each device
                // is configured apart from the repository-wide clients.
                configurationAdjuster =
                    new DatabaseClientConfigurationAdjuster(_repositoryId, _repositoryPath.DefaultDeviceName());
                _databaseClientForDefaultDevice =
                    _databaseClientProvider.GetClient<O3EVeryShortSnapshotDescription>(_baseConfigurationService,
                        configurationAdjuster,
                        null);
                _databaseClientForDefaultDevice.OpenConnection();

                // The encrypted-device client is created only for repositories with an encrypted
                // path. Otherwise the field is left as it was.
                if (IsEncryptionEnabled())
                {
                    configurationAdjuster =
                        new DatabaseClientConfigurationAdjuster(_repositoryId, _repositoryPath.EncryptedDeviceName());
                    _databaseClientForEncryptedDevice =
                        _databaseClientProvider.GetClient<O3EVeryShortSnapshotDescription>(_baseConfigurationService,
                            configurationAdjuster,
                            null);
                    _databaseClientForEncryptedDevice.OpenConnection();
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to initialize database clients");
                throw;
            }
        }
        
        private static IKey CreateKeyForSnapshotName(string snapshotName)
        {
            var key = new O3EVeryShortSnapshotDescriptionKeyField(snapshotName);
            return key;
        }

        private static IKey GetVolumeImageHeaderKey(string snapshotName)
        {
            // StringSplitOptions.None keeps empty parts. For example, "a##7" still has three parts
            // and then fails in Guid.Parse, and a name with a fourth '#' fails the length check.
            string[] keys = snapshotName.Split(
                new[] { "#" }, StringSplitOptions.None).ToArray();
            if (keys.Length != ClusterKeyPartsCount)
            {
                throw new InvalidDataException("Incorrect file name was passed.");
            }
            // Parts are reordered for the key: part 1 is the volume id, part 2 the epoch, and part
            // 0 the agent id.
            return new VolumeImageHeaderKeyField(Guid.Parse(keys[1]), uint.Parse(keys[2], CultureInfo.InvariantCulture), Guid.Parse(keys[0]));
        }

        private static IKey GetVolumeImageHeaderLightKey(string snapshotName)
        {
            string[] keys = snapshotName.Split(
                new[] { "#" }, StringSplitOptions.None).ToArray();
            if (keys.Length != ClusterKeyPartsCount)
            {
                throw new InvalidDataException("Incorrect file name was passed.");
            }
            // Same parsing and key order as for the full header.
            return new VolumeImageHeaderLightKeyField(Guid.Parse(keys[1]), uint.Parse(keys[2], CultureInfo.InvariantCulture), Guid.Parse(keys[0]));
        }

        private static IKey GetSpecificationKey(string snapshotName)
        {
            // Specification keys use the whole snapshot name without parsing, so any string is
            // accepted here.
            return new O3EVolumeSnapshotSpecificationKeyField(snapshotName);
        }
        
        #endregion Internal code
    }
}
