/*
 * Builds one new volume snapshot on an O3E device, either as an incremental snapshot that follows
 * a previous snapshot or as a base snapshot created fresh in a given directory. Each constructor
 * creates an in-progress marker file, a snapshot data file, a metadata file and an empty
 * cumulative bitmap. In the cloning case the data file comes from a task that clones the previous
 * snapshot, and writes go to a separate incremental file. Derived classes write the data and
 * supply the individual bitmap of written blocks. Commit merges delta data into the clone when
 * needed, writes the bitmaps and specification to the metadata file, then builds, links and
 * registers the snapshot object and reports the Completed state. Dispose waits for the
 * file-creation task and, when the snapshot was not committed, deletes leftover files or reports
 * the Failed state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using Replay.Core.Contracts.O3E;
using Replay.Logging;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Contracts.O3E.MetadataCaching;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// Lifecycle is construct, write content through the derived class, call Commit once, then
    /// Dispose; Dispose is also the cleanup path when Commit fails or is never called.
    /// </summary>
    abstract class O3EVolumeSnapshotBuilderBase : IO3EVolumeSnapshotBuilderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #region Data fields

        /// <summary>
        /// Holds the specification, custom metadata and both serialized bitmaps;
        /// FinalizeSnapshotContentCreation writes the whole container as a single data contract
        /// into _metadataFile.
        /// </summary>
        private readonly O3EVolumeSnapshotMetadataContainer _metadataContainer = new O3EVolumeSnapshotMetadataContainer();
        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        private readonly IO3EDeviceInternal _device;
        /// <summary>
        /// Set only on the incremental path; it stays null for base snapshots, so
        /// CreateSnapshotAndAddToStorage links nothing for them.
        /// </summary>
        private IO3EVolumeSnapshot _previousSnapshot;
        /// <summary>
        /// One bit per 8192-byte block over the rounded capacity; it is seeded from the previous
        /// snapshot on the cloning path and merged with the individual bitmap during finalization.
        /// </summary>
        private IBitmap _cumulativeBitmap;
        private IO3EDataFile _metadataFile;
        private IO3EDirectory _parentDirectory;

        /// <summary>
        /// On the base and non-cloning paths the task is started with StartNew at construction; on
        /// the cloning path it is created unstarted and only MergeDeltaChanges starts it.
        /// </summary>
        private Task<O3ESnapshotCloneDescription> _snapshotFileCreationTask;

        /// <summary>
        /// Its token is passed to the clone action; MergeDeltaChanges forwards cancellation of
        /// Commit's token into it. It is disposed only when DeleteLeftoverFilesOnDispose is true.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private SnapshotIdentifier _snapshotIdentifier;
        /// <summary>
        /// True when the snapshot file is a clone of the previous snapshot and this snapshot's
        /// writes go to a separate incremental file that is merged into the clone at commit.
        /// </summary>
        private bool _cumulativeIncremental;
        /// <summary>
        /// Set as the last step of CreateSnapshotAndAddToStorage; DeleteLeftoverFiles checks it so
        /// that the files of a registered snapshot are kept.
        /// </summary>
        private bool _committed = false;
        private bool _disposed = false;

        #endregion

        /// <summary>
        /// Copied into Specification.Origin by both initialization paths.
        /// </summary>
        protected abstract O3EVolumeSnapshotOrigin SnapshotOrigin { get; }

        // We are calling protected method in constructor - as it is called from derived class and all the members will be already initialized, it is OK and 
        //   it is the most simple way to override the cloned file creation
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "I want to do so")]
        protected O3EVolumeSnapshotBuilderBase(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EVolumeSnapshotBlank snapshotBlank, IO3EDeviceInternal device, ulong totalCapacityInBytes, O3EVersionInfo versionInfo)
        {
            // Specification and CustomMetadata must exist before InitializeForIncremental fills in
            // their fields.
            _metadataContainer.Specification = new O3EVolumeSnapshotSpecification();
            _metadataContainer.CustomMetadata = new CustomMetadataSpecification();
            IsIncremental = true;
            IsIncomplete = false;
            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _device = device;
            _metadataContainer.Specification.VersionInfo = versionInfo;
            _snapshotIdentifier = snapshotBlank.SnapshotIdentifier;
            // Besides the constructor arguments, InitializeForIncremental reads the overridable
            // UseSnapshotCloning, ReuseExistingFiles, SnapshotOrigin and CreationState.
            InitializeForIncremental(snapshotBlank, totalCapacityInBytes);
        }

        // We are calling protected method in constructor - as it is called from derived class and all the members will be already initialized, it is OK and 
        //   it is the most simple way to override the cloned file creation
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "I want to do so")]
        protected O3EVolumeSnapshotBuilderBase(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EDirectory parentDirectory, IO3EDeviceInternal device, SnapshotIdentifier snapshotIdentifier, ulong totalCapacityInBytes, bool incomplete, string encryptionKeyId, O3EVersionInfo versionInfo)
        {
            // Same setup as the incremental constructor, but IsIncomplete must be assigned before
            // InitializeForBase, which derives the content type and the synthetic-base flags from
            // it.
            _metadataContainer.Specification = new O3EVolumeSnapshotSpecification();
            _metadataContainer.CustomMetadata = new CustomMetadataSpecification();
            IsIncremental = false;
            IsIncomplete = incomplete;
            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _device = device;
            _metadataContainer.Specification.VersionInfo = versionInfo;
            _snapshotIdentifier = snapshotIdentifier;
            InitializeForBase(parentDirectory, snapshotIdentifier, totalCapacityInBytes, encryptionKeyId);
        }

        // properties

        #region Should not be changed in derived class

        protected O3EVolumeSnapshotSpecification Specification
        {
            get { return _metadataContainer.Specification; }
        }

        protected IO3EDiagnosticsMessageProcessor DiagnosticsMessageProcessor
        {
            get { return _device.DiagnosticsMessageProcessor; }
        }

        /// <summary>
        /// On the non-cloning incremental path this is the snapshot file itself. On the cloning
        /// path it is a separate "-snapshot-incremental" file, deleted after the merge. It is never
        /// set for base snapshots.
        /// </summary>
        protected IO3EDataFile IncrementalSnapshotFile
        {
            get;
            set;
        }

        protected IO3EDataFile SnapshotFile
        {
            // Reading Result blocks until the creation task finishes; on the cloning path
            // MergeDeltaChanges is what starts that task.
            get { return _snapshotFileCreationTask.Result.CloneDataFile; }
        }

        protected IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry
        {
            get { return _volumeSnapshotRegistry; }
        }

        protected IO3EDeviceInternal Device
        {
            get
            {
                return _device;
            }
        }

        /// <summary>
        /// True for builders made from a snapshot blank, false for base builders.
        /// </summary>
        protected bool IsIncremental
        {
            get;
            set;
        }

        /// <summary>
        /// Base builders take it from their constructor, while incremental builders start with
        /// false. When true, the committed snapshot is marked incomplete, and a base snapshot gets
        /// the Absolute content type and no synthetic-base role.
        /// </summary>
        protected bool IsIncomplete
        {
            get;
            set;
        }

        #endregion

        // so we can modify this property in virtual disk, for example
        protected virtual bool DeleteLeftoverFilesOnDispose
        {
            // When overridden to false, Dispose keeps all files and instead reports the Failed
            // state if the snapshot was never committed.
            get { return true; }
        }

        protected virtual bool ReuseExistingFiles
        {
            // Read by CreateDataFile: with false, an existing file of the same name is deleted and
            // recreated empty; with true, it is opened as is.
            get { return false; }
        }

        protected virtual O3EVolumeSnapshotCreationState CreationState
        {
            // The state reported to the registry when construction starts.
            get { return O3EVolumeSnapshotCreationState.ContentUpdating; }
        }

        protected virtual string CreationOfSnapshotIsInProgressMarkerName
        {
            get
            {
                // Name of a marker file that exists in the snapshot directory from construction
                // until DeleteProgressMarker runs during commit.
                return "fetus";
            }
        }

        protected virtual bool UseSnapshotCloning
        {
            // When false, the incremental path creates a new empty snapshot file instead of
            // cloning the previous one, and no merge happens at commit.
            get { return true; }
        }
        
        // methods

        #region Should not be changed in derived class

        #region ICustomMetadata implementation

        public void WriteCustomMetadata<T>(string name, T value)
        {
            // An existing value under the same name is overwritten. Values are persisted only when
            // finalization serializes the container, so later writes stay in memory.
            _metadataContainer.CustomMetadata.CustomMetadata[name] = value;
        }

        public T ReadCustomMetadata<T>(string name)
        {
            // A missing name yields default(T); a stored value of an incompatible type makes the
            // cast throw InvalidCastException.
            return _metadataContainer.CustomMetadata.CustomMetadata.ContainsKey(name) ? (T)_metadataContainer.CustomMetadata.CustomMetadata[name] : default(T);
        }

        #endregion

        /// <summary>
        /// This may be only called once
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
        public IO3EVolumeSnapshot Commit(CancellationToken cancellationToken)
        {
            using (NDC.Push("Committing volume snapshot '{0}'", _metadataContainer.Specification.Name))
            {
                // Finalization writes the metadata file before anything is registered. If it
                // throws, _committed stays false, so a later Dispose treats the snapshot as
                // uncommitted.
                FinalizeSnapshotContentCreation(cancellationToken);
                IO3EVolumeSnapshot snapshot = CreateSnapshotAndAddToStorage();
                return snapshot;
            }
        }

        /// <summary>
        /// Could be issued after Commit too
        /// </summary>                
        public void Dispose()
        {
            // Dispose(true) is idempotent through _disposed, so calling it after Commit or calling
            // it twice is harmless.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        protected virtual IO3EVolumeSnapshot CreateSnapshotAndAddToStorage()
        {
            // Looks up the optional file named "<name>-writable" and passes whatever is found to
            // the snapshot object.
            IO3EFileDescription writableSnapshotFile = _parentDirectory.FindFile(
                string.Format(CultureInfo.InvariantCulture, "{0}-{1}", _metadataContainer.Specification.Name, "writable"), false, true);
            
            // Removes cached metadata already stored under this identifier before the new snapshot
            // is registered under it.
            CheckForLeftoverMetadataCache();

            // By now the creation task has finished: on the cloning path MergeDeltaChanges waited
            // for it, and on other paths Result waits.
            O3EVolumeSnapshot snapshot = new O3EVolumeSnapshot(_snapshotFileCreationTask.Result.CloneDataFile, _metadataFile, writableSnapshotFile, _volumeSnapshotRegistry, _snapshotIdentifier);
            if (_previousSnapshot != null)
            {
                IO3EVolumeSnapshotInternal snapshotInternal = (IO3EVolumeSnapshotInternal)_previousSnapshot;
                // Links the new snapshot as the successor of the one it follows.
                snapshotInternal?.AddNextSnapshot(snapshot);
            }
            if (IsIncomplete)
            {
                snapshot.MarkIncomplete();
            }
            // Registration comes first; then the progress marker is removed, a "fine-and-shiny"
            // marker is ensured, Completed is reported, and _committed is set last.
            _volumeSnapshotRegistry.AddSnapshot(snapshot);
            DeleteProgressMarker(_parentDirectory);
            if (!_parentDirectory.ContainsFile("fine-and-shiny"))
            {
                using (_parentDirectory.CreateFile("fine-and-shiny"))
                {
                }
            }
            OnVolumeSnapshotCreationFinished(_snapshotIdentifier);
            _committed = true;
            _logger.Info("New O3E volume snapshot '{0}' has been successfully created", _metadataContainer.Specification.Name);
            return snapshot;
        }

        /// <summary>
        /// In case we failed to commit and want to dispose ourself, some files like metadata file or parent directory are leftover.
        /// To avoid deleting files in active snaphot, we check <see cref="_committed"/> flag before deleting files
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        protected virtual void Dispose(bool disposing)
        {
            // All work happens only on the disposing path.
            if (disposing)
            {
                if (!_disposed)
                {
                    if (DeleteLeftoverFilesOnDispose)
                    {
                        try
                        {
                            // Leftover deletion is best effort; its failures are logged, not
                            // rethrown, so the task cleanup below still runs.
                            DeleteLeftoverFiles();
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException(ex, "Failed to delete some leftover snapshot files. They will be deleted during next repository maintaining");
                        }
                        finally
                        {
                            // The token source is disposed only on this branch.
                            _cancellationTokenSource.Dispose();
                        }
                    }
                    else
                    {
                        // With file deletion turned off, an uncommitted builder only reports the
                        // Failed state.
                        if (!_committed)
                        {
                            OnVolumeSnapshotCreationFailed(_snapshotIdentifier);
                        }
                    }
                    try
                    {
                        if (_snapshotFileCreationTask != null)
                        {
                            // A task still in the Created state was never started, so it is not
                            // waited on.
                            if (_snapshotFileCreationTask.Status != TaskStatus.Created)
                            {
                                _snapshotFileCreationTask.WaitForCompletionStatus();
                            }
                            _snapshotFileCreationTask.Dispose();
                            _snapshotFileCreationTask = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Waiting and disposing snapshot file creation task failed");
                    }
                    // Set even when cleanup logged errors, so a second Dispose does nothing.
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Cleans up all the files, if something happened and the snapshot still was not committed.
        /// In normal workflow should not be called
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        protected void DeleteLeftoverFiles()
        {
            if (!_committed)
            {
                try
                {
                    // A clone file exists only when the creation task ran to completion; an
                    // unstarted or faulted task leaves nothing to delete.
                    if (_snapshotFileCreationTask.IsCompletedSuccessfully())
                    {
                        _snapshotFileCreationTask.Result.CloneDataFile.Delete();
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Failed to delete snapshot file. If this is incremental, it's quite possibly that parent has not been cloned properly");
                }
                // Each reference is cleared after deletion so that a repeated call skips it.
                if (_metadataFile != null)
                {
                    _metadataFile.Delete();
                    _metadataFile = null;
                }
                if (IncrementalSnapshotFile != null)
                {
                    IncrementalSnapshotFile.Delete();
                    IncrementalSnapshotFile = null;
                }
                if (_parentDirectory != null)
                {
                    // This removes the whole snapshot directory; on the base path that is the
                    // directory the caller passed in.
                    _parentDirectory.Delete();
                }
            }
            else
            {
                // if we successfully committed this snapshot, but creted incremental file, need to test if incremental file is not cloned parent file
                if (IncrementalSnapshotFile != null && _cumulativeIncremental && UseSnapshotCloning)
                {
                    IncrementalSnapshotFile.Delete();
                    IncrementalSnapshotFile = null;
                }
            }
        }

        // called at the beginning of FinalizeSnapshotContentCreation
        protected virtual void FlushWrites()
        {
        }

        // called only from Commit, so no concurrency initial values can be safely read and assigned here
        // by default called during commit procedure
        protected virtual void FinalizeSnapshotContentCreation(CancellationToken cancellationToken)
        {
            // FlushWrites runs first so that the incremental file and the individual bitmap are
            // complete before they are merged and serialized.
            FlushWrites();

            // Only the cloning path needs a merge; on the non-cloning path the writes already went
            // into the snapshot file itself.
            if (IsIncremental && _cumulativeIncremental && UseSnapshotCloning)
            {
                _logger.Debug("This is incremental snapshot. Need to merge delta changes to the cloned previous snapshot");
                MergeDeltaChanges(cancellationToken);
                IncrementalSnapshotFile.Delete();
                IncrementalSnapshotFile = null;
                _logger.Debug("Delta changes have been successfully merged");
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The individual bitmap is saved on its own before it is merged, so the metadata
                // keeps this snapshot's blocks apart from the cumulative set.
                GetIndividualBitmap().Save(memoryStream);
                _metadataContainer.IndividualBitmap = memoryStream.ToArray();
            }

            _logger.Trace("Merging previous snapshot bitmap with individual bitmap of this snapshot into cumulative bitmap");
            // After this merge the cumulative bitmap holds the previous snapshot's blocks plus
            // this snapshot's blocks.
            _cumulativeBitmap.Merge(GetIndividualBitmap(), _cumulativeBitmap.Count);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                _cumulativeBitmap.Save(memoryStream);
                _metadataContainer.CumulativeBitmap = memoryStream.ToArray();
            }
            _logger.Trace("Cumulative bitmap has been created");

            // When the clone came from a synthetic base, this snapshot becomes a synthetic base
            // itself and no longer points to an earlier one.
            if (IsIncremental && _cumulativeIncremental)
            {
                // if clone happened to be synthetic base - mark this snapshot as NOT depending on synthetic base
                if (_snapshotFileCreationTask.Result.IsCloneSyntheticBase)
                {
                    _metadataContainer.Specification.DependsOnSyntheticBase = false;
                    _metadataContainer.Specification.IsSyntheticBase = true;
                    _metadataContainer.Specification.PreviousSyntheticBaseSnapshotName = null;
                }
            }

            if (_metadataContainer.Specification.IsSyntheticBase)
            {
                _logger.Debug("This snapshot depends on synthetic base snapshot '{0}'", _metadataContainer.Specification.PreviousSyntheticBaseSnapshotName ?? string.Empty);
            }

            // Size counts only this snapshot's blocks; for example, 3 set bits give 3 × 8192 =
            // 24576 bytes.
            _metadataContainer.Specification.Size = GetIndividualBitmap().CountSetBits() * 8192ul;

            // Created and Modified get the same UTC instant.
            InitializeCreationTimeValue();

            _logger.Trace("Writing whole metadata to file");
            // The whole container, including both bitmaps and the custom metadata, is written in
            // one call after every field above is final.
            O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer> serializer = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(_metadataFile);
            serializer.WriteDataContract(_metadataContainer);
            _logger.Debug("Whole metadata has been successfully written to a single file");
        }

        protected virtual void InitializeCreationTimeValue()
        {
            DateTime dateTime = DateTime.UtcNow;
            _metadataContainer.Specification.Created = dateTime;
            _metadataContainer.Specification.Modified = dateTime;
        }

        /// <summary>
        /// Builds the name "&lt;snapshotName&gt;-&lt;suffix&gt;", for example "abc-metadata", and
        /// makes sure an empty file by that name exists unless an existing one is reused. It then
        /// wraps the file in an O3EDataFile with the given content type and the registry's
        /// low-level configuration.
        /// </summary>
        protected IO3EDataFile CreateDataFile(IO3EDirectory parentDirectory, string snapshotName, string specificationSuffix, O3EContentType contentType)
        {
            string snapshotFileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotName, specificationSuffix);
            IO3EFileDescription snapshotFileDescription = parentDirectory.FindFile(snapshotFileName, true, false);
            bool reusingExisting = false;
            if (snapshotFileDescription != null)
            {
                if (!ReuseExistingFiles)
                {
                    snapshotFileDescription.Delete();
                }
                else
                {
                    reusingExisting = true;
                }
            }
            if (!reusingExisting)
            {
                // The stream from CreateFile is closed at once; only the file's existence matters
                // here.
                using (parentDirectory.CreateFile(snapshotFileName))
                {
                }
            }
            // Looks the file up again because the earlier description is null or stale after the
            // delete or create.
            snapshotFileDescription = parentDirectory.FindFile(snapshotFileName, false, false);
            O3EDataFile snapshotFile = new O3EDataFile(snapshotFileDescription, contentType, _volumeSnapshotRegistry.LowLevelConfiguration);
            return snapshotFile;
        }

        private void InitializeForIncremental(IO3EVolumeSnapshotBlank snapshotBlank, ulong totalCapacityInBytes)
        {
            // The progress marker is created right after the directory is opened, before any
            // snapshot file exists.
            _parentDirectory = _device.OpenDirectory(snapshotBlank.SnapshotParentDirectoryFullPath, false, true);
            CreateProgressMarker(_parentDirectory);
            _snapshotIdentifier = snapshotBlank.SnapshotIdentifier;
            // Rounds the capacity up to whole 8192-byte blocks; for example, 10000 bytes give
            // ceil(10000 / 8192) = 2 blocks, that is 16384 bytes.
            ulong totalCapacityInBytes1 = (UInt64)Math.Ceiling((double)totalCapacityInBytes / 8192) * 8192ul;
            string snapshotName = snapshotBlank.SnapshotIdentifier.ToString();

            // if not cumulative increment, just create empty file. This is actually asynchronous, as far O3EDataFile constructor
            // can do some open/close on underlying file synchronously
            // If we have synthetic bases first - they are fast to create so we are not going to wait too long
            // If somebody made snapshot before the last synthetic base (this normally means to mark his snapshot incomplete), then his snapshot file will be cloned from the previous snapshot
            if (!UseSnapshotCloning || (snapshotBlank.PreviousSyntheticBaseSnapshot != null && snapshotBlank.PreviousSnapshot.Specification.Name == snapshotBlank.PreviousSyntheticBaseSnapshot.Specification.Name))
            {
                _snapshotFileCreationTask = Task<O3ESnapshotCloneDescription>.Factory.StartNew(() => new O3ESnapshotCloneDescription { CloneDataFile = CreateDataFile(_parentDirectory, snapshotName, "snapshot", O3EContentType.AbsoluteDataSnapshot), IsCloneSyntheticBase = false });
                // Reading Result here blocks, so the new empty file exists before the constructor
                // goes on.
                IncrementalSnapshotFile = _snapshotFileCreationTask.Result.CloneDataFile;
                _cumulativeIncremental = false;
            }
            else
            {
                // Created but not started; the clone runs only when MergeDeltaChanges starts it
                // during Commit.
                _snapshotFileCreationTask = new Task<O3ESnapshotCloneDescription>(() => snapshotBlank.SnapshotFileCreationAction(_cancellationTokenSource.Token));
                // On this path writes go to the separate incremental file, which is later merged
                // into the clone.
                IncrementalSnapshotFile = CreateDataFile(_parentDirectory, snapshotName, "snapshot-incremental", O3EContentType.AbsoluteDataSnapshot);
                _cumulativeIncremental = true;
            }
            _metadataFile = CreateDataFile(_parentDirectory, snapshotName, "metadata", O3EContentType.VolumeSnapshotMetadata);
            _previousSnapshot = snapshotBlank.PreviousSnapshot;

            _metadataContainer.Specification.Name = snapshotName;
            _metadataContainer.Specification.Number = _volumeSnapshotRegistry.CalculateVolumeSpecificationHash(snapshotName);
            _metadataContainer.Specification.PreviousSnapshotName = snapshotBlank.PreviousSnapshot.Specification.Name;
            _metadataContainer.Specification.PreviousSnapshotNumber = _volumeSnapshotRegistry.CalculateVolumeSpecificationHash(snapshotBlank.PreviousSnapshot.Specification.Name);
            _metadataContainer.Specification.PreviousSyntheticBaseSnapshotName = snapshotBlank.PreviousSyntheticBaseSnapshot != null ? snapshotBlank.PreviousSyntheticBaseSnapshot.Specification.Name : null;
            // These defaults can be reversed in finalization when the clone turns out to be a
            // synthetic base.
            _metadataContainer.Specification.DependsOnSyntheticBase = true;
            _metadataContainer.Specification.IsSyntheticBase = false;
            // Encryption state and key are inherited from the previous snapshot.
            _metadataContainer.Specification.IsEncrypted = snapshotBlank.PreviousSnapshot.Specification.IsEncrypted;
            _metadataContainer.Specification.EncryptionKeyId = snapshotBlank.PreviousSnapshot.Specification.EncryptionKeyId;
            _metadataContainer.Specification.Capacity = totalCapacityInBytes1;
            _metadataContainer.Specification.Origin = this.SnapshotOrigin;
            // One bit per block; 16384 bytes give 2 bits.
            ulong count = totalCapacityInBytes1 / 8192ul;
            _cumulativeBitmap = new SparseBitmap(count);
            if (_cumulativeIncremental)
            {
                IO3EVolumeSnapshotInternal snapshot = (IO3EVolumeSnapshotInternal)_previousSnapshot;
                // Only the cloning path seeds the cumulative bitmap with the previous snapshot's
                // bits; the non-cloning path starts with an empty one.
                _cumulativeBitmap.Merge(snapshot.GetCumulativeBitmap(false), count);
            }
            this.OnVolumeSnapshotCreationStarted(snapshotBlank.SnapshotIdentifier);
        }

        private void InitializeForBase(IO3EDirectory parentDirectory, SnapshotIdentifier snapshotIdentifier, ulong totalCapacityInBytes, string encryptionKeyId)
        {
            CreateProgressMarker(parentDirectory);

            ulong totalCapacityInBytes1 = (UInt64)Math.Ceiling((double)totalCapacityInBytes / 8192) * 8192ul;
            // The base snapshot name joins agent id, volume driver id and epoch number with '#'.
            string snapshotName = string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", snapshotIdentifier.AgentId, snapshotIdentifier.VolumeDriverId, snapshotIdentifier.EpochNumber);
            // Incomplete base snapshots are stored with the Absolute content type, complete ones
            // with the Full content type.
            var contentType = IsIncomplete ? O3EContentType.AbsoluteDataSnapshot : O3EContentType.FullDataSnapshot;
            // Started at once and not awaited here; SnapshotFile and commit wait through Result.
            _snapshotFileCreationTask = Task<O3ESnapshotCloneDescription>.Factory.StartNew(() => new O3ESnapshotCloneDescription { CloneDataFile = CreateDataFile(parentDirectory, snapshotName, "snapshot", contentType), IsCloneSyntheticBase = !IsIncomplete });
            _parentDirectory = parentDirectory;
            _metadataFile = CreateDataFile(parentDirectory, snapshotName, "metadata", O3EContentType.VolumeSnapshotMetadata);
            _metadataContainer.Specification.Name = snapshotName;
            _metadataContainer.Specification.Number = _volumeSnapshotRegistry.CalculateVolumeSpecificationHash(snapshotName);
            _metadataContainer.Specification.Capacity = totalCapacityInBytes1;
            _metadataContainer.Specification.EncryptionKeyId = encryptionKeyId;
            // The snapshot counts as encrypted only when a non-empty key id was given.
            _metadataContainer.Specification.IsEncrypted = !string.IsNullOrEmpty(encryptionKeyId);
            _metadataContainer.Specification.Origin = SnapshotOrigin;
            _metadataContainer.Specification.PreviousSyntheticBaseSnapshotName = null;
            // A complete base is a synthetic base itself; an incomplete one depends on one.
            _metadataContainer.Specification.DependsOnSyntheticBase = IsIncomplete;
            _metadataContainer.Specification.IsSyntheticBase = !IsIncomplete;
            ulong count = totalCapacityInBytes1 / 8192ul;
            _cumulativeBitmap = new SparseBitmap(count);

            this.OnVolumeSnapshotCreationStarted(snapshotIdentifier);
        }

        private void MergeDeltaChanges(CancellationToken cancellationToken)
        {
            _logger.Debug("Forcing creation of snapshot file");
            // Cancelling Commit's token cancels the clone action. The registration is disposed
            // once the wait ends, so later cancellations no longer reach the source.
            using (CancellationTokenRegistration cancellationTokenRegistration = cancellationToken.Register(() => _cancellationTokenSource.Cancel()))
            {
                // Task.Start may be called only once, which is one reason Commit must not be
                // repeated.
                _snapshotFileCreationTask.Start();
                try
                {
                    // Wait wraps a clone failure in an AggregateException; it is logged and
                    // rethrown, so the commit aborts before any metadata is written.
                    _snapshotFileCreationTask.Wait();
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Snapshot file creation task failed");
                    throw;
                }
            }

            IBitmap individualBitmap = GetIndividualBitmap();
            // With no written blocks there is nothing to merge, and the clone stays as it is.
            if (individualBitmap.CountSetBits() != 0)
            {
                _logger.Debug("Merging '{0}' bytes located in '{1}' extents", individualBitmap.CountSetBits() * 8192ul, individualBitmap.EnumerateExtents().Count());
                using (IO3EDataFileReader reader = IncrementalSnapshotFile.StartReading())
                {
                    using (IO3EDataFileWriter writer = _snapshotFileCreationTask.Result.CloneDataFile.StartWriting())
                    {
                        // Copies the incremental file's data into the cloned file. The merge gets
                        // CancellationToken.None, so Commit's token cannot interrupt it.
                        reader.MergeTo(writer, CancellationToken.None);
                    }
                }
            }
            else
            {
                _logger.Warn("Individual snapshot bitmap is empty. This may happen only if agentless transfer is going. This is definitely a defect, but not O3E-related");
            }
        }

        private void OnVolumeSnapshotCreationStarted(SnapshotIdentifier snapshot)
        {
            // Reports the overridable CreationState, not a fixed value.
            var args = new O3EVolumeSnapshotCreationStateChangedEventArgs(snapshot, CreationState);
            VolumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(args);
        }

        private void OnVolumeSnapshotCreationFinished(SnapshotIdentifier snapshot)
        {
            var args = new O3EVolumeSnapshotCreationStateChangedEventArgs(snapshot, O3EVolumeSnapshotCreationState.Completed);
            VolumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(args);
        }

        private void OnVolumeSnapshotCreationFailed(SnapshotIdentifier snapshot)
        {
            var args = new O3EVolumeSnapshotCreationStateChangedEventArgs(snapshot, O3EVolumeSnapshotCreationState.Failed);
            VolumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(args);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VolumeImageHeader", Justification = "ok")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VolumeImageHeaderLight", Justification = "ok")]
        private void CheckForLeftoverMetadataCache()
        {
            // Looks up all three cached items by the snapshot identifier's string form.
            var metadataCachingService = _volumeSnapshotRegistry.O3EMetadataCachingService;
            var specification = metadataCachingService.GetVolumeSnapshotSpecification(_snapshotIdentifier.ToString());
            var imageHeader = metadataCachingService.GetVolumeImageHeader(_snapshotIdentifier.ToString());
            var imageHeaderLight = metadataCachingService.GetVolumeImageHeaderLight(_snapshotIdentifier.ToString());

            if (specification != null || imageHeader != null || imageHeaderLight != null)
            {
                _logger.Error("Obsolete cached metadata has been found for the newly created snapshot '{0}'. Specification: {1}, VolumeImageHeader: {2}, VolumeImageHeaderLight: {3}", _snapshotIdentifier.ToString(), specification != null, imageHeader != null, imageHeaderLight != null);
                // Any one item found is enough to send all three, including the null ones, to the
                // deletion handler.
                metadataCachingService.OnVolumeSnapshotDeleted(specification, imageHeader, imageHeaderLight);
            }
        }

        private void CreateProgressMarker(IO3EDirectory snapshotDirectory)
        {
            // Creates the marker only if it is absent, so constructing in a directory that already
            // has one does not fail.
            if (!snapshotDirectory.ContainsFile(CreationOfSnapshotIsInProgressMarkerName))
            {
                using (snapshotDirectory.CreateFile(CreationOfSnapshotIsInProgressMarkerName))
                {
                }
            }
        }

        private void DeleteProgressMarker(IO3EDirectory snapshotDirectory)
        {
            // Checks for the marker first, so a missing marker is ignored.
            if (snapshotDirectory.ContainsFile(CreationOfSnapshotIsInProgressMarkerName))
            {
                IO3EFileDescription progressMarker = snapshotDirectory.FindFile(CreationOfSnapshotIsInProgressMarkerName, false, true);
                progressMarker.Delete();
            }
        }

        /// <summary>
        /// One bit per 8192-byte block written by this snapshot. It is called several times during
        /// commit: to serialize it, merge it into the cumulative bitmap, count Size and decide
        /// whether to merge.
        /// </summary>
        protected abstract IBitmap GetIndividualBitmap();
    }

    /// <summary>
    /// The identifier constructor fills the ids and leaves SnapshotName null; the name constructor
    /// leaves the Guids empty and EpochNumber at 0.
    /// </summary>
    public class O3EVolumeSnapshotCreationStateChangedEventArgs : EventArgs
    {
        public O3EVolumeSnapshotCreationStateChangedEventArgs(SnapshotIdentifier snapshot, O3EVolumeSnapshotCreationState state)
        {
            AgentId = snapshot.AgentId;
            VolumeDriverId = snapshot.VolumeDriverId;
            EpochNumber = snapshot.EpochNumber;
            State = state;
        }

        public O3EVolumeSnapshotCreationStateChangedEventArgs(string snapshotName, O3EVolumeSnapshotCreationState state)
        {
            SnapshotName = snapshotName;
            State = state;
        }

        public string SnapshotName
        {
            get;
            private set;
        }
        public Guid AgentId
        {
            get;
            private set;
        }
        public Guid VolumeDriverId
        {
            get;
            private set;
        }
        public uint EpochNumber
        {
            get;
            private set;
        }
        public O3EVolumeSnapshotCreationState State
        {
            get;
            private set;
        }
    }
}
