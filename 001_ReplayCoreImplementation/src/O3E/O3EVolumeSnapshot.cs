namespace Replay.Core.Implementation.O3E
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using DiscUtils.Streams;
	using Replay.Common.Constants;
	using Replay.Common.Contracts;
	using Replay.Common.Contracts.CollectionDataContracts;
	using Replay.Common.Contracts.Metadata;
	using Replay.Common.Containers.Contracts.Collections;
	using Replay.Common.Containers.Implementation.Collections;
	using Replay.Common.O3E.Contracts;
	using Replay.Common.O3E.Implementation;
	using Replay.Common.O3E.Implementation.Internal;
	using Replay.Core.Contracts;
	using Replay.Core.Contracts.O3E;
	using Replay.Core.Contracts.O3E.MetadataCaching;
	using Replay.Core.Contracts.O3E.SnapshotMetadata;
	using Replay.Core.Contracts.RecoveryPoints;
	using Replay.Core.Contracts.Repositories;
	using Replay.Core.Implementation.O3E.DR;
	using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
	using Replay.Core.Implementation.RecoveryPoints;
	using Replay.Logging;

	/// <summary>
	/// Implements O3E volume snapshot.
	/// Most of volume snapshot metadata is stored as a separate file in the same directory.
	/// We do not kep any O3E volume snapshot data contract associated with this object only its files.
	/// There are some mostly read-only properties related to O3E volume snapshot that are stored in memory to speed up operations.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I intentionally created this class to be extremely complicated")]
	internal class O3EVolumeSnapshot : IO3EVolumeSnapshotInternal, ICustomMetadata
	{
		#region Message constants

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		#endregion

		#region Class variables

		/// <summary>
		/// The static locks are shared by all snapshots in the process. The per-name dictionaries
		/// are only ever added to here.
		/// </summary>
		private static readonly object _deleteSnapshotDirectoryOperationLock = new object();
		private static readonly ConcurrentDictionary<string, object> _perNameLocksForSnapshotCloning = new ConcurrentDictionary<string, object>();
		private static readonly ConcurrentDictionary<string, object> _perNameSpecificationLocks = new ConcurrentDictionary<string, object>();
		private static readonly O3EPerformanceCounters _performanceCounters = O3EPerformanceCounters.Instance;

		/// <summary>
		/// The snapshot identifier.
		/// One of the primary keys of snapshot identification.
		/// </summary>
		private readonly SnapshotIdentifier _snapshotIdentifier;

		/// <summary>
		/// The writable snapshot file description.
		/// Holds the writes made to the snapshot of the block device.
		/// </summary>
		private readonly IO3EFileDescription _writableSnapshotFileDescr;

		/// <summary>
		/// O3E volume snapshot registry.
		/// Reference to registry that created this volume snapshot instance and from which we can acquire some execution context information.
		/// </summary>
		private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;

		/// <summary>
		/// The snapshot data file.
		/// Holds the snapshot data.
		/// </summary>
		private IO3EDataFile _snapshotFile;

		/// <summary>
		/// The metadata file.
		/// Holds the serialized metadata container including the specification.
		/// </summary>
		private IO3EDataFile _metadataFile;

		/// <summary>
		/// The previous snapshot.
		/// Represents a single node of backward chain of snapshots, where each node contain reference to its direct parent.
		/// </summary>
		private IO3EVolumeSnapshot _previousSnapshot;

		/// <summary>
		/// The previous synthetic base snapshot.
		/// </summary>
		private IO3EVolumeSnapshot _previousSyntheticBaseSnapshot;

		/// <summary>
		/// The next snapshots is the forward chain.
		/// So we keep links in both ways.
		/// </summary>
		private IList<IO3EVolumeSnapshot> _nextSnapshots;

		/// <summary>
		/// The volume image header. Volume image header is the top level serializarable structure that is contained within O3E volume snapshot.
		/// </summary>
		private VolumeImageHeader _volumeImageHeader;

		/// <summary>
		/// The volume image header light.
		/// </summary>
		private VolumeImageHeaderLight _volumeImageHeaderLight;

		/// <summary>
		/// The specification.
		/// </summary>
		private O3EVolumeSnapshotSpecification _specification;

		/// <summary>
		/// Indicates whether the previous synthetic base snapshot has already been resolved.
		/// </summary>
		private bool _previousSyntheticBaseSnapshotFound;

		/// <summary>
		/// Indicates the flag whether snapshot has been deleted or not.
		/// </summary>
		private bool _deleted;

		#endregion

		#region Lock objects

		private readonly object _completionLock = new object();
		private readonly object _customMetadataLock = new object();

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="O3EVolumeSnapshot"/> class.
		/// </summary>
		/// <param name="snapshotFile">
		/// The snapshot file.
		/// </param>
		/// <param name="metadataFile">
		/// The metadata file.
		/// </param>
		/// <param name="writableSnapshotFileDescr">
		/// The snapshot state file.
		/// </param>
		/// <param name="volumeSnapshotRegistry">
		/// The volume snapshot registry.
		/// </param>
		/// <param name="snapshotIdentifier">
		/// The snapshot identifier.
		/// </param>
		public O3EVolumeSnapshot(
			IO3EDataFile snapshotFile,
			IO3EDataFile metadataFile,
			IO3EFileDescription writableSnapshotFileDescr,
			IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
			SnapshotIdentifier snapshotIdentifier)
		{
			_snapshotFile = snapshotFile;
			_metadataFile = metadataFile;
			_writableSnapshotFileDescr = writableSnapshotFileDescr;
			_volumeSnapshotRegistry = volumeSnapshotRegistry;
			_snapshotIdentifier = snapshotIdentifier;

			// We need to set lock objects for this functions at first constructor step since previous and next snapshots are asynchrnously lazy loaded
			// and exceptional cases might occur depending on the chain recovery point repository is in consistent state
			_perNameLocksForSnapshotCloning.AddOrUpdate(snapshotIdentifier.ToString(), new object(), (k, v) => v);
			_perNameSpecificationLocks.AddOrUpdate(snapshotIdentifier.ToString(), new object(), (k, v) => v);
		}

		#endregion

		#region Events

		public event Action<ulong, ulong> SnapshotSizeUpdated;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the <see cref="SnapshotIdentifier"/>
		/// which is unique across the replication nodes.
		/// </summary>
		public SnapshotIdentifier SnapshotIdentifier
		{
			get
			{
				return _snapshotIdentifier;
			}
		}

		/// <summary>
		/// Gets the snapshot status.
		/// </summary>
		public O3EVolumeSnapshotStatus Status
		{
			get
			{
				var imageHeader = this.ReadVolumeImageHeaderLight();
				var status = O3EVolumeSnapshotStatus.Ok;

				// Only a non-zero previous image number marks a dependency; with zero the status
				// stays Ok.
				if (imageHeader.ReplayInfo.PreviousImageNumber != 0)
				{
					status = O3EVolumeSnapshotStatus.DependsOnPreviousSnapshot;

					// An incomplete snapshot is reported the same way as one whose parent cannot
					// be found.
					if (this.PreviousSnapshot == null || this.Incomplete)
					{
						status |= O3EVolumeSnapshotStatus.PreviousSnapshotMissing;
					}
					else if (this.Specification.DependsOnSyntheticBase)
					{
						if (this.PreviousSyntheticBaseSnapshot == null)
						{
							status |= O3EVolumeSnapshotStatus.PreviousSnapshotMissing;
						}
					}
				}

				return status;
			}
		}

		/// <summary>
		/// Gets the incremental parent.
		/// </summary>
		public IO3EVolumeSnapshot PreviousSnapshot
		{
			get
			{
				if (string.IsNullOrEmpty(this.Specification.PreviousSnapshotName))
				{
					return null;
				}

				// Double-checked lazy load under the shared specification lock. A lookup that
				// returns null leaves the field null, so later calls search the registry again.
				if (_previousSnapshot == null)
				{
					lock (GetSpecificationLock())
					{
						if (_previousSnapshot == null)
						{
							_previousSnapshot = FindPreviousSnapshot();
						}
					}
				}

				return _previousSnapshot;
			}
		}

		/// <summary>
		/// Gets the synthetic base parent.
		/// </summary>
		public IO3EVolumeSnapshot PreviousSyntheticBaseSnapshot
		{
			get
			{
				// No reason to try to resolve it if there is not PreviousSynnthetickBaseSnapshotName
				if (Specification.DependsOnSyntheticBase == false)
				{
					return null;
				}

				if (_previousSyntheticBaseSnapshot == null)
				{
					lock (GetSpecificationLock())
					{
						if (_previousSyntheticBaseSnapshot == null)
						{
							// The flag is set even when resolution finds nothing. A missing
							// synthetic base is therefore looked up once per instance, until
							// ForceResolvePreviousSyntheticBase or SetPreviousSyntheticBase runs.
							if (_previousSyntheticBaseSnapshotFound == false)
							{
								ResolvePreviousSyntheticBaseSnapshot();

								// Code does not support nullable types so we make a nott that there is not needed perform expensive FindPreviousSynthentic:BaseSnapshot here
								_previousSyntheticBaseSnapshotFound = true;
							}
						}
					}
				}

				return _previousSyntheticBaseSnapshot;
			}
		}

		/// <summary>
		/// Gets the collection of next snapshots.
		/// </summary>
		public IEnumerable<IO3EVolumeSnapshot> NextSnapshots
		{
			get
			{
				if (_nextSnapshots == null)
				{
					lock (GetSpecificationLock())
					{
						if (_nextSnapshots == null)
						{
							_nextSnapshots = FindNextSnapshots();
						}
					}
				}

				return _nextSnapshots;
			}
		}

		/// <summary>
		/// Gets the snapshot specification.
		/// </summary>
		/// <remarks>
		/// Do not lock this property because it is the point of all synchronization functionality
		/// </remarks>
		public O3EVolumeSnapshotSpecification Specification
		{
			get
			{
				// Returns the cached instance itself. Callers change it and then pass it to
				// WriteSpecificationToFile, and any change is visible to others before the write.
				return ReadSpecificationFromFile(false);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance has writable.
		/// </summary>
		public bool HasWritable
		{
			get
			{
				return _writableSnapshotFileDescr != null;
			}
		}

		/// <summary>
		/// Gets the snapshot data file.
		/// </summary>
		public IO3EDataFile SnapshotDataFile
		{
			get
			{
				return _snapshotFile;
			}
		}

		/// <summary>
		/// Gets the volume snapshot registry.
		/// </summary>
		public IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry
		{
			get
			{
				return _volumeSnapshotRegistry;
			}
		}

		/// <summary>
		/// Gets the device.
		/// </summary>
		public IO3EDeviceInternal Device
		{
			get
			{
				return (IO3EDeviceInternal)VolumeSnapshotRegistry.GetAgentRelatedDevice(_snapshotIdentifier.AgentId);
			}
		}

		/// <summary>
		/// Gets the total snapshot size.
		/// </summary>
		public ulong TotalSnapshotSize
		{
			get
			{
				return _snapshotFile.DataSize;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is incomplete.
		/// </summary>
		public bool Incomplete
		{
			get
			{
				lock (_completionLock)
				{
					// When the underlying device is unavailable, this reports complete whatever
					// the specification says. MakeCompletedFromParentSnapshot then returns without
					// work.
					if (Device.UnderlyingDeviceAvailable == false)
					{
						return false;
					}

					return Specification.Incomplete;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether deleted.
		/// </summary>
		public bool Deleted
		{
			get
			{
				lock (GetSpecificationLock())
				{
					// The uncommitted marker file also counts as deleted, so an uncommitted
					// snapshot reads as deleted until MarkCommitted removes the marker.
					return _deleted || Device.FileExists(GetUncommittedMarkerFullPath());
				}
			}
		}

		/// <summary>
		/// Gets the low level configuration.
		/// </summary>
		private O3ELowLevelConfiguration LowLevelConfiguration
		{
			get
			{
				return _volumeSnapshotRegistry.LowLevelConfiguration;
			}
		}

		/// <summary>
		/// Gets the metadata service.
		/// </summary>
		private IO3EMetadataCachingService MetadataCachingService
		{
			get
			{
				return _volumeSnapshotRegistry.O3EMetadataCachingService;
			}
		}

		#endregion

		#region Reading/writing

		/// <summary>
		/// Starts volume snapshot reading. During this operation snapshot data file is opened in read-only mode.
		/// </summary>
		/// <returns>
		/// The volume snapshot reader.
		/// </returns>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotReader")]
		public IO3EVolumeSnapshotReader StartReading()
		{
			// Covers both an unresolved parent or synthetic base and an incomplete snapshot, since
			// Status reports both as PreviousSnapshotMissing.
			if (this.Status.HasFlag(O3EVolumeSnapshotStatus.PreviousSnapshotMissing))
			{
				throw new InvalidOperationException(O3ELocalization.OrphanedSnapshotReadFailed);
			}

			var pipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
			var dataProcessor = new O3ERecordProcessingPipeline(pipelineParameters);
			IO3EJustAnotherLayerOfSnapshotDataFileReader dataReader = CreateSnapshotDataFileReader(pipelineParameters);

			var volumeSnapshotReader = new O3EVolumeSnapshotReader(
				dataReader, 
				this, 
				dataProcessor);

			return volumeSnapshotReader;
		}

		/// <summary>
		/// Starts volume snapshot reading with prevous writes. During this operation snapshot data file is opened in read-only mode.
		/// </summary>
		/// <returns>
		/// The volume snapshot reader.
		/// </returns>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotReaderWithPreviousWrites")]
		public IO3EVolumeSnapshotReader StartReadingWithPreviousWrites()
		{
			if (this.Status.HasFlag(O3EVolumeSnapshotStatus.PreviousSnapshotMissing))
			{
				throw new InvalidOperationException(O3ELocalization.OrphanedSnapshotReadFailed);
			}

			IO3EVolumeSnapshotReader volumeSnapshotReader;

			IBitmap writableBitmap = GetWritableBitmap();
			IO3EDataFile writableSnapshotFile = null;

			if (_writableSnapshotFileDescr.Exists)
			{
				writableSnapshotFile = VolumeSnapshotRegistry.CreateOrOpenDataFile(
					Device,
					_writableSnapshotFileDescr.FullPath,
					O3EContentType.Metadata);
			}

			// With no writable file, or an empty writable bitmap, there are no previous writes to
			// overlay, so the plain reader is used.
			if (writableSnapshotFile == null || writableBitmap.Count == 0)
			{
				volumeSnapshotReader = this.StartReading();
			}
			else
			{
				var pipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
				var dataProcessor = new O3ERecordProcessingPipeline(pipelineParameters);
				IO3EJustAnotherLayerOfSnapshotDataFileReader dataReader = CreateSnapshotDataFileReader(pipelineParameters);

				volumeSnapshotReader = new O3EVolumeSnapshotReaderWithPreviousWrites(
					writableSnapshotFile.StartReading(),
					dataReader,
					dataProcessor,
					this,
					writableBitmap);
			}

			return volumeSnapshotReader;
		}

		/// <summary>
		/// Starts the raw reading.
		/// </summary>
		/// <returns>
		/// The volume snapshot raw reader.
		/// </returns>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotRawReader")]
		public IO3EVolumeSnapshotRawReaderExtended StartRawReading()
		{
			var compress = this.LowLevelConfiguration.EnableArchiveAndReplicationCompression;

			var shuffleProcessor = new O3ERecordProcessingPipeline(new O3ERecordProcessingPipelineParameters
			{
				Compress = compress,
				Encrypt = false,
				MaxThreads = LowLevelConfiguration.DataProcessingPipelineMaxThreads,
				Device = Device
			});

			var concatenateProcessor = new O3ERecordProcessingPipeline(new O3ERecordProcessingPipelineParameters
			{
				Compress = compress,
				Encrypt = false,
				SequentialReadWrite = true,
				Device = Device
			});

			var volumeSnapshotReader = new O3EVolumeSnapshotRawReader(
				_snapshotFile.StartReading(),
				shuffleProcessor,
				concatenateProcessor,
				this,
				_volumeSnapshotRegistry.LowLevelConfiguration.ArchiveAndReplicationDataCacheCapacity);

			return volumeSnapshotReader;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotWriter")]
		public IO3EVolumeSnapshotReaderWriter StartWriting()
		{
			if (Incomplete)
			{
				throw new InvalidOperationException(O3ELocalization.IncompleteSnapshotWriteFailed);
			}

			var epochDirectoryName = O3EPath
				.GetParent(_snapshotFile.FullPath);

			// Writable file name pattern: "<specification name>-writable" inside this snapshot's
			// epoch directory.
			var writableSnapshotFileName = O3EPath
				.Combine(
					epochDirectoryName,
					string.Format(CultureInfo.InvariantCulture, "{0}-{1}", Specification.Name, "writable"));

			IO3EDataFile writableSnapshotFile = null;

			// Any existing writable file is deleted, so every writing session starts with an empty
			// writable file.
			if (_writableSnapshotFileDescr.Exists)
			{
				writableSnapshotFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(Device, writableSnapshotFileName, O3EContentType.Metadata);
				writableSnapshotFile.Delete();
			}

			try
			{
				writableSnapshotFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(Device, writableSnapshotFileName, O3EContentType.Metadata);
				var pipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
				var dataProcessor = new O3ERecordProcessingPipeline(pipelineParameters);
				IO3EJustAnotherLayerOfSnapshotDataFileReader dataReader = CreateSnapshotDataFileReader(pipelineParameters);

				var volumeSnapshotReader = new O3EVolumeSnapshotWriter(
					this,
					writableSnapshotFile.StartWriting(),
					dataReader,
					dataProcessor);

				return volumeSnapshotReader;
			}
			catch
			{
				// Removes the writable file created for this session when building the writer
				// fails, then rethrows.
				if (writableSnapshotFile != null)
				{
					writableSnapshotFile.Delete();
				}

				throw;
			}
		}

		#endregion

		#region Management functions

		/// <summary>
		/// Deletes this instance.
		/// </summary>
		public void Delete()
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						// Both headers are read before _deleted is set, because their read methods
						// throw once _deleted is true and the value is not cached.
						var volumeImageHeader = ReadVolumeImageHeader();
						var volumeImageHeaderLight = ReadVolumeImageHeaderLight();

						_deleted = true;

						var contentParent = O3EPath.GetParent(this.SnapshotDataFile.FullPath);

						// When the directory is missing, only the registry entry is removed. No
						// file deletion is attempted.
						if (Device.DirectoryExists(contentParent) == false)
						{
							//The snapshot's base directory is missing. This would be weird. We need to cleanup the database.
							_logger.Warn("Parent directory of the snapshot '{0}' does not exist. This is a serious problem, however we are not going to fail deletion of the snapshot", Specification.Name);
							_volumeSnapshotRegistry.DeleteSnapshot(this, volumeImageHeader, volumeImageHeaderLight);
							return;
						}

						var contentDirectory = Device.OpenDirectory(contentParent, false, true);
						var finishedMarker = contentDirectory.FindFile("fine-and-shiny", false, false);

						if (finishedMarker != null)
						{
							finishedMarker.Delete();
						}

						// Order of removal: finished marker, then registry entry, then writable,
						// data and metadata files, then directories.
						_volumeSnapshotRegistry.DeleteSnapshot(this, volumeImageHeader, volumeImageHeaderLight);

						// `writable-snapshot` file is exclusive for incremental snapshots, so base ones don't have it.
						// But it's better to always try to delete it here to cover the "incremental snapshot which was promoted to a base one" cases.
						if (_writableSnapshotFileDescr.Exists)
						{
							var writableSnapshot = _volumeSnapshotRegistry.CreateOrOpenDataFile(Device, _writableSnapshotFileDescr.FullPath, O3EContentType.Metadata);
							writableSnapshot.Delete();
						}

						_snapshotFile.Delete();
						_metadataFile.Delete();

						DeleteSnapshotDirectory();
					}
				}
			}
		}

		/// <summary>
		/// Gets the changed blocks since the provided volume snapshot.
		/// </summary>
		/// <param name="snapshot">
		/// The snapshot.
		/// </param>
		/// <param name="includePreviousWrites">Specifies if previously written blocks should be included.</param>
		/// <returns>
		/// The list of changed blocks per snapshot.
		/// </returns>
		public IBitmap GetChangedBlocksSince(IO3EVolumeSnapshot snapshot, bool includePreviousWrites)
		{
			IBitmap diff;
			// Names are compared exactly. Asking for changes since itself returns just the
			// writable bitmap.
			if (snapshot.Specification.Name == this.Specification.Name)
			{
				diff = GetWritableBitmap();
			}
			else
			{
				IList<IO3EVolumeSnapshot> chain = GetChain();
				VerifySnapshotIsInChain(snapshot, chain);

				// Walks from this snapshot back to the given one and excludes it. The changes of
				// the given snapshot itself are not part of the result.
				List<IO3EVolumeSnapshotInternal> chainUntilSnapshot = chain.TakeWhile(x => x != snapshot).Cast<IO3EVolumeSnapshotInternal>().ToList();

				// Capacity in bytes is turned into 8192-byte blocks, rounded up. For example,
				// 10,000 bytes gives 2 blocks.
				var capacity = (ulong)Math.Ceiling(this.Specification.Capacity / 8192d);
				diff = new SparseBitmap(capacity);
				for (int i = 0; i < chainUntilSnapshot.Count; i++)
				{
					var currentSnapshot = chainUntilSnapshot[i];
					// Index 0 is always this snapshot, so only its own writable bitmap is ever
					// included.
					if (i == 0 && includePreviousWrites)
					{
						diff.Merge(currentSnapshot.GetWritableBitmap(), capacity);
					}
					diff.Merge(currentSnapshot.GetIndividualBitmap(), capacity);
				}
			}

			return diff;
		}

		/// <summary>
		/// Creates the next volume snapshot.
		/// </summary>
		/// <param name="agentId">
		/// The agent id. Current agent created the new snapshot.
		/// </param>
		/// <param name="driverVolumeId"></param>
		/// <param name="epochNumber">
		/// The next (pick from transaction log) convergence point epoch number.
		/// </param>
		/// <param name="reuseExistingClone">
		/// Reuses the existing clone file if found (E.g. SnapVirtual might create a snapshot clone. Then update new file here)
		/// </param>
		/// <returns>
		/// The volume snapshot.
		/// </returns>
		public IO3EVolumeSnapshotBlank CreateNextSnapshot(Guid agentId, Guid driverVolumeId, uint epochNumber, bool reuseExistingClone = false)
		{
			using (NDC.Push("Creating next volume snapshot blank of existing snapshot '{0}'", Specification.Name))
			{
				_logger.Debug("Next snapshot epoch number is '{0}'", epochNumber);
				var snapshotIdentifier = new SnapshotIdentifier(agentId, driverVolumeId, epochNumber);
				var newSnapshotFileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotIdentifier, "snapshot");

				var epochDirectoryName = O3EPath.GetParent(_snapshotFile.FullPath);
				// The new epoch directory is a sibling of the current one, named by the epoch
				// number alone under the same parent directory.
				var pacDirectoryName = O3EPath.GetParent(epochDirectoryName);
				var parentDirectoryNameOfNextSnapshot = String.Format(CultureInfo.InvariantCulture, "{0}", epochNumber);
				var epochDirectoryNameOfNextSnapshot = O3EPath.Combine(pacDirectoryName, parentDirectoryNameOfNextSnapshot);
				var snapshotCloneFileFullPath = O3EPath
					.Combine(
						pacDirectoryName,
						parentDirectoryNameOfNextSnapshot, // Name of epoch folder
						newSnapshotFileName);

				_logger.Debug("Next snapshot data file path is '{0}'", snapshotCloneFileFullPath);

				Device.CreateDirectory(epochDirectoryNameOfNextSnapshot);

				// This runs only when the returned blank invokes it, not during this call.
				Func<CancellationToken, O3ESnapshotCloneDescription> cloneOperation = (token) =>
				{
					var cloneDescription = new O3ESnapshotCloneDescription();

					// An existing clone file is reused only when the caller asks for it. Otherwise
					// it is deleted below and a new clone is made.
					if (Device.FileExists(snapshotCloneFileFullPath) && reuseExistingClone)
					{
						// Adapt to SnapVirtual fix
						cloneDescription.CloneDataFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(Device, snapshotCloneFileFullPath, O3EContentType.SequentialData);
						cloneDescription.IsCloneSyntheticBase = false;

						_logger.Debug("Reusing existing snapshot clone file '{0}' since it looks like valid", snapshotCloneFileFullPath);
						return cloneDescription;
					}

					// No operation has been performed yet so we need to either create the clone or start synthetic base clone merging process
					// We start with simple procedure of the registered clone seeking. If there is no registered (fast) clone then we delete any previous
					// data files potentially written by unsuccessful mount attempt (since we potentially can merge the synthetic base and cloning here)
					// and start generic long cloning
					if (Device.FileExists(snapshotCloneFileFullPath))
					{
						var snapshotFileBlank = _volumeSnapshotRegistry.CreateOrOpenDataFile(Device, snapshotCloneFileFullPath, O3EContentType.SequentialData);
						snapshotFileBlank.Delete();
					}

					// Here we are placing the lock object.
					// We need to do it because we need to prevent concurent synthetic base cloning
					// at the same time when volume snapshot writting progress
					var perSnapshotIdLock = _perNameLocksForSnapshotCloning[_snapshotIdentifier.ToString()];
					lock (perSnapshotIdLock)
					{
						Task<O3ESnapshotCloneDescription> cloneTask = VolumeSnapshotRegistry.SnapshotClonesFactory
							.StartCreatingCloneOfSnapshot(this, true);

						try
						{
							// Cancellation throws OperationCanceledException, and a failed clone
							// task surfaces as AggregateException. Both are logged and rethrown,
							// and no rename happens.
							cloneTask.Wait(token);
						}
						catch (Exception ex)
						{
							_logger.ErrorException(ex, "Snapshot cloning task failed");
							throw;
						}

						cloneDescription = cloneTask.Result;
						// The finished clone is moved to the next snapshot's expected path only
						// after the task succeeds.
						cloneDescription.CloneDataFile.Rename(snapshotCloneFileFullPath);
					}
					return cloneDescription;
				};

				var nextSnapshot = new O3EVolumeSnapshotBlank(
					cloneOperation,
					this,
					this.Specification.DependsOnSyntheticBase ? this.PreviousSyntheticBaseSnapshot : this,
					snapshotIdentifier,
					epochDirectoryNameOfNextSnapshot);

				return nextSnapshot;
			}
		}

		/// <summary>
		/// Starts the asynchronous integrity verification.
		/// </summary>
		/// <param name="cancellationToken">
		/// The cancellation token.
		/// </param>
		/// <param name="progress">
		/// The progress callback.
		/// </param>
		/// <returns>
		/// The task.
		/// </returns>
		public Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress)
		{
			IO3EDataFile writableSnapshotFile = null;
			IO3EDataFile auxiliaryMetadataFile = null;

			if (_writableSnapshotFileDescr.Exists)
			{
				writableSnapshotFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(
					Device,
					_writableSnapshotFileDescr.FullPath,
					O3EContentType.Metadata);
			}

			// Ok this is tricky thing. Underlying _metadataFile metadata might not be synchronized at all
			// since we are not keeping write lock opened to it and because DiscUtils do not
			// define synchronization model and semantics then we just read blank metadata from a filesystem
			var bytesToProcess =
				this._snapshotFile.DataSize +
				this._metadataFile.DataSize +
				(ulong)(writableSnapshotFile != null ? writableSnapshotFile.DataSize : 0) +
				(ulong)(auxiliaryMetadataFile != null ? auxiliaryMetadataFile.DataSize : 0);
			long bytesProcessed = 0;

			Action<ulong> individualProgress = progress == null ? (Action<ulong>)null : (currently) =>
			{
				// Interlocked because the checker can report from several threads. The value
				// passed to progress is the running total, not the increment.
				Interlocked.Add(ref bytesProcessed, (long)currently);
				progress((ulong)bytesProcessed, bytesToProcess);
			};

			var factory = new VolumeSnapshotIntegrityCheckerFactory();
			IVolumeSnapshotIntegrityChecker snapshotIntegrityChecker = factory.Create(
				new SnapshotIntegrityCheckerParameters
				{
					DataFile = this.SnapshotDataFile,
					Bitmap = this.GetIndividualBitmap(),
					LowLevelConfiguration = this.LowLevelConfiguration,
					PipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(this.Specification.EncryptionKeyId, this.Device, false)
				});

			// Only encrypted snapshots get a checksum pass. For others the task does nothing and
			// the check finishes at once.
			var tasks = new List<Task>
			{
				Specification.IsEncrypted
					? Task.Factory.StartNew(
						() => snapshotIntegrityChecker.VerifyChecksum(cancellationToken, individualProgress),
						cancellationToken,
						TaskCreationOptions.LongRunning,
						TaskScheduler.Default)
					: Task.Factory.StartNew(
						() => { },
						cancellationToken)
			};

			// Failures of the inner tasks surface from WaitAll as AggregateException and fault the
			// returned task.
			return Task.Factory.StartNew(() =>
				{
					Task.WaitAll(tasks.ToArray());
					_logger.Debug("Integrity verification of O3E snapshot '{0}' has finished successfully", Specification.Name);
				},
				cancellationToken);
		}

		/// <summary>
		/// Starts the asynchronous data read verification.
		/// </summary>
		/// <param name="cancellationToken">
		/// The cancellation token.
		/// </param>
		/// <param name="progress">
		/// The progress callback.
		/// </param>
		/// <returns>
		/// The task.
		/// </returns>
		public Task StartDataReadVerification(CancellationToken cancellationToken, ProgressCallback progress)
		{
			var bytesToProcess = Specification.Size;

			var pipelineParameters = new SnapshotIntegrityCheckerParameters
			{
				DataFile = this.SnapshotDataFile,
				Bitmap = this.GetIndividualBitmap(),
				LowLevelConfiguration = this.LowLevelConfiguration,
				PipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(this.Specification.EncryptionKeyId, this.Device, false)
			};

			var factory = new VolumeSnapshotIntegrityCheckerFactory();
			IVolumeSnapshotIntegrityChecker snapshotIntegrityChecker = factory.CreateReadChecker(pipelineParameters);

			// Unlike integrity verification, the value from the checker is passed through
			// unchanged, with Size as the total.
			Action<ulong> individualProgress = progress == null ? (Action<ulong>)null : currently => progress(currently, bytesToProcess);

			return Task.Factory.StartNew(() =>
				{
					snapshotIntegrityChecker.VerifyChecksum(cancellationToken, individualProgress);
					_logger.Debug("Data read verification of O3E snapshot '{0}' has finished successfully", Specification.Name);
				},
				cancellationToken);
		}

		/// <summary>
		/// Verify that Specification and VolumeImageHeader are not corrupted by reading them with the metadata deserialization.
		/// </summary>
		public void VerifySpecificationIntegrity()
		{
			var specification = this.Specification;
			var volumeImageHeader = ReadVolumeImageHeader();

			// if we were able to deserialize Specification and VolumeImageHeader, then the snapshot's metadata is not corrupted
			if (specification == null || volumeImageHeader == null)
			{
				throw new InvalidOperationException(O3ELocalization.SnapshotMetadataCorupted);
			}
		}

		#endregion

		#region Custom Metadata

		public T ReadCustomMetadata<T>(string name)
		{
			lock (_customMetadataLock)
			{
				var customMetadataSpec = GetCustomMetadataSpecification();
				if (customMetadataSpec.CustomMetadata.ContainsKey(name))
				{
					// Throws InvalidCastException if the stored value is not a T. A missing key
					// yields default(T).
					return (T)customMetadataSpec.CustomMetadata[name];
				}

				return default(T);
			}
		}

		public void WriteCustomMetadata<T>(string name, T value)
		{
			lock (_customMetadataLock)
			{
				var currentMetadata = this.ReadMetadataContainer(false);

				if (currentMetadata.CustomMetadata == null)
				{
					currentMetadata.CustomMetadata = new CustomMetadataSpecification();
				}

				currentMetadata.CustomMetadata.CustomMetadata[name] = value;

				this.WriteMetadataContainer(currentMetadata);
				_customMetadataSpecification.SetTarget(currentMetadata.CustomMetadata);
			}
		}

		public IEnumerable<string> ReadCustomMetadataKeys()
		{
			lock (_customMetadataLock)
			{
				var currentMetadata = this.ReadMetadataContainer(false);

				if (currentMetadata.CustomMetadata == null)
				{
					return new string[0];
				}

				return currentMetadata.CustomMetadata.CustomMetadata.Keys;
			}
		}
		#endregion

		/// <summary>
		/// Updates the volume snapshot specification modified timestamp.
		/// </summary>
		public void UpdateModifiedTimestamp()
		{
			lock (GetSpecificationLock())
			{
				var specification = Specification;
				// Stored as UTC.
				specification.Modified = DateTime.UtcNow;
				WriteSpecificationToFile(specification);
			}
		}

		public void UpdateWritableSize(ulong bytesWritten)
		{
			lock (GetSpecificationLock())
			{
				var specification = Specification;
				specification.WritableSize = bytesWritten;
				WriteSpecificationToFile(specification);
			}
		}

		public void UpdateWritableBitmap(IBitmap writableBitmap)
		{
			lock (GetSpecificationLock())
			{
				var volumeSnapshotContainer = ReadMetadataContainer(false);

				using (var ms = new MemoryStream())
				{
					writableBitmap.Save(ms);
					volumeSnapshotContainer.WritableBitmap = ms.ToArray();
				}

				WriteMetadataContainer(volumeSnapshotContainer);
			}
		}

		/// <summary>
		/// Updates the volume snapshot specification individual bitmap and Size from the provided bitmap.
		/// Deserializes the provided bitmap and writes to the synchithronized file.
		/// Since volume snapshot specification size depends on the bitmap then it is also updated.
		/// </summary>
		/// <param name="modfiedBitmap">
		/// The modfied bitmap.
		/// </param>
		public void UpdateIndividualBitmap(IBitmap modfiedBitmap)
		{
			var volumeSnapshotContainer = ReadMetadataContainer(false);

			using (var ms = new MemoryStream())
			{
				modfiedBitmap.Save(ms);
				volumeSnapshotContainer.IndividualBitmap = ms.ToArray();
			}

			WriteMetadataContainer(volumeSnapshotContainer);
			UpdateSnapshotSize();
		}

		/// <summary>
		/// Updates the state of the volume snapshot atomically via deletion of the special
		/// file.
		/// It is supposed to be called when the snapshot has been finally commited to the
		/// volume snapshot database.
		/// </summary>
		public void MarkCommitted()
		{
			lock (GetSpecificationLock())
			{
				var uncommittedMarkerPath = GetUncommittedMarkerFullPath();

				// The event is raised even when the marker was already absent.
				if (Device.FileExists(uncommittedMarkerPath))
				{
					Device.DeleteFile(uncommittedMarkerPath);
				}

				/////////////////////////////////////////
				// Push anonymous snapshot event
				///////////////////////////////////////// 
				var eventArgs = new O3EVolumeSnapshotCreationStateChangedEventArgs(
					Specification.Name,
					O3EVolumeSnapshotCreationState.VolumeSnapshotCommitted);

				_volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(eventArgs);
			}
		}

		/// <summary>
		/// Marks this snapshot uncommitted.
		/// </summary>
		public void MarkUncommitted()
		{
			lock (GetSpecificationLock())
			{
				var uncommittedMarkerPath = GetUncommittedMarkerFullPath();

				// An empty file is enough, because only its existence is checked.
				if (!Device.FileExists(uncommittedMarkerPath))
				{
					using (this.Device.CreateFile(uncommittedMarkerPath))
					{
					}
				}

				/////////////////////////////////////////
				// Push anonymous snapshot event
				///////////////////////////////////////// 
				var eventArgs = new O3EVolumeSnapshotCreationStateChangedEventArgs(
					Specification.Name,
					O3EVolumeSnapshotCreationState.VolumeSnapshotUncommitted);

				_volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(eventArgs);
			}
		}

		/// <summary>
		/// Updates the incomplete field in the specification.
		/// </summary>
		public void MarkIncomplete()
		{
			lock (_completionLock)
			{
				var specification = this.Specification;
				specification.Incomplete = true;
				this.WriteSpecificationToFile(specification);
			}
		}

		/// <summary>
		/// Reads the volume image header. 
		/// Volume image header is the top level serializarable structure that is contained within O3E volume snapshot.
		/// </summary>
		/// <returns>
		/// The deserialized volume image header.
		/// </returns>
		public VolumeImageHeader ReadVolumeImageHeader()
		{
			if (_volumeImageHeader == null)
			{
				if (LowLevelConfiguration.EnableMetadataCaching)
				{
					_volumeImageHeader = MetadataCachingService.GetVolumeImageHeader(_snapshotIdentifier.ToString());

					if (_volumeImageHeader != null)
					{
						_performanceCounters.LoadedVolumeImageHeaderFromCacheCounter.RecordValue(1);
						return _volumeImageHeader;
					}
				}

				if (_deleted)
				{
					throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
				}

				// The return value is not needed, because reading with true fills
				// _volumeImageHeader as a side effect.
				ReadMetadataContainer(true);
				_performanceCounters.LoadedVolumeImageHeaderFromO3ECounter.RecordValue(1);
			}
			else
			{
				_performanceCounters.LoadedVolumeImageHeaderFromMemoryCounter.RecordValue(1);
			}

			return _volumeImageHeader;
		}

		/// <summary>
		/// Writes the volume image header.
		/// Volume image header is the top level serializarable structure that is contained within O3E volume snapshot.
		/// </summary>
		/// <param name="volumeImageHeader">
		/// The volume image header.
		/// </param>
		public void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader)
		{
			// Passing null clears the in-memory header and light header, but leaves the file and
			// cache untouched.
			_volumeImageHeader = volumeImageHeader;

			VolumeImageHeaderLight volumeImageHeaderLight = null;
			if (_volumeImageHeader != null)
			{
				var currentMetadata = this.ReadMetadataContainer(false);
				// The "header" key must match the one ReadMetadataContainer reads back. This line
				// expects CustomMetadata to be non-null.
				currentMetadata.CustomMetadata.CustomMetadata["header"] = _volumeImageHeader;

				this.WriteMetadataContainer(currentMetadata);

				if (LowLevelConfiguration.EnableMetadataCaching)
				{
					MetadataCachingService.UpdateVolumeImageHeader(_volumeImageHeader);
				}
			}

			if (_volumeImageHeader != null)
			{
				volumeImageHeaderLight = new VolumeImageHeaderLight
				{
					AgentId = _volumeImageHeader.Metadata.AgentId,
					DisplayName = _volumeImageHeader.DisplayName,
					Name = _volumeImageHeader.Name,
					ReplayInfo = _volumeImageHeader.ReplayInfo
				};
			}

			WriteVolumeImageHeaderLight(volumeImageHeaderLight);
		}

		public VolumeImageHeaderLight ReadVolumeImageHeaderLight()
		{
			if (_volumeImageHeaderLight == null)
			{
				if (LowLevelConfiguration.EnableMetadataCaching)
				{
					_volumeImageHeaderLight = MetadataCachingService.GetVolumeImageHeaderLight(_snapshotIdentifier.ToString());

					if (_volumeImageHeaderLight != null)
					{
						_performanceCounters.LoadedVolumeImageHeaderLightFromCacheCounter.RecordValue(1);
						return _volumeImageHeaderLight;
					}
				}

				if (_deleted)
				{
					throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
				}

				// We'll create a light version that contains the same data as the original one
				// if it has not been done previously
				var volumeImageHeader = ReadVolumeImageHeader();

				// ReadVolumeImageHeader may already have filled _volumeImageHeaderLight through
				// ReadMetadataContainer(true). The null test keeps that value and avoids counting
				// the load twice.
				if (volumeImageHeader != null && _volumeImageHeaderLight == null)
				{
					_volumeImageHeaderLight = new VolumeImageHeaderLight
					{
						DisplayName = volumeImageHeader.DisplayName,
						Name = volumeImageHeader.Name,
						ReplayInfo = volumeImageHeader.ReplayInfo,
						AgentId = volumeImageHeader.Metadata.AgentId
					};
					_performanceCounters.LoadedVolumeImageHeaderLightFromO3ECounter.RecordValue(1);
				}
			}
			else
			{
				_performanceCounters.LoadedVolumeImageHeaderLightFromMemoryCounter.RecordValue(1);
			}

			return _volumeImageHeaderLight;
		}

		public void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight)
		{
			_volumeImageHeaderLight = volumeImageHeaderLight;

			if (_volumeImageHeaderLight != null)
			{
				if (LowLevelConfiguration.EnableMetadataCaching)
				{
					MetadataCachingService.UpdateVolumeImageHeaderLight(_volumeImageHeaderLight);
				}
			}
		}

		/// <summary>
		/// Adds the next snapshot.
		/// Modifies the snapshot specification with the added snapshot.
		/// </summary>
		/// <param name="nextSnapshot">
		/// The next snapshot.
		/// </param>
		public void AddNextSnapshot(IO3EVolumeSnapshot nextSnapshot)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						var nextSnapshotName = nextSnapshot.Specification.Name;
						var specification = Specification;

						// The duplicate test ignores case. The specification is written in both
						// branches.
						if (specification.NextSnapshotNames.Any(x => string.Compare(x, nextSnapshotName, StringComparison.OrdinalIgnoreCase) == 0))
						{
							_logger.Warn(
								"O3E volume snapshot '{0}' is already in next snapshot list of current snapshot '{1}'",
								nextSnapshotName,
								specification.Name);
						}
						else
						{
							specification.NextSnapshotNames.Add(nextSnapshotName);

							// We have no time to load everything in memory here
							// since this operation might be called in a quite often
							if (_nextSnapshots != null)
							{
								_nextSnapshots.Add(nextSnapshot);
							}
						}

						WriteSpecificationToFile(specification);
					}
				}
			}
		}

		/// <summary>
		/// Removes the provided next snapshot.
		/// Modifies the snapshot specification with the added snapshot.
		/// </summary>
		/// <param name="nextSnapshot">The next snapshot.</param>
		public void RemoveNextSnapshot(IO3EVolumeSnapshot nextSnapshot)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						var nextSnapshotName = nextSnapshot.Specification.Name;
						var specification = this.Specification;

						// List.Remove drops only the first entry equal to the name under default
						// string equality.
						specification.NextSnapshotNames.Remove(nextSnapshotName);

						// A list not loaded yet stays unloaded, so NextSnapshots later resolves
						// the names left in the specification.
						if (_nextSnapshots != null)
						{
							_nextSnapshots.Remove(nextSnapshot);
						}

						this.WriteSpecificationToFile(specification);
					}
				}
			}
		}

		/// <summary>
		/// Pushes new metadata from O3E to the current snapshot.
		/// </summary>
		public void ForceUpdateSpecification()
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						ReadSpecificationFromFile(true);
					}
				}
			}
		}

		/// <summary>
		/// Forces resolving of a previous snapshot.
		/// Useful in cases like device snapshot addition.
		/// </summary>
		public void ForceResolvePreviousSyntheticBase()
		{
			this.ResolvePreviousSyntheticBaseSnapshot();
		}

		/// <summary>
		/// Merges the snapshot with the synthetic base it it depends on.
		/// Updates snapshot specification and replaces snapshot data with the merge result.
		/// </summary>
		/// <param name="progressCallback">The O3E snapshot merge progress callback.</param>
		public void MergeWithSyntheticBase(Action<ulong, string> progressCallback)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						using (NDC.Push("Merging O3E snapshot '{0}' with synthetic base '{1}'", Specification.Name, Specification.PreviousSyntheticBaseSnapshotName))
						{
							var contentDirectoryName = O3EPath.GetParent(this._snapshotFile.FullPath);
							var contentRollupDirectoryName = O3EPath.BuildRolledUpSnapshotFilesDirectoryPath(contentDirectoryName);
							var contentRollupDirectory = Device.OpenDirectory(contentRollupDirectoryName, true, true);

							// This is captured before any file changes. It uses the default
							// argument, so it includes the synthetic base bitmap and covers both
							// base and increment after the merge.
							IBitmap snapshotBitmap = GetCumulativeBitmap();

							// Removes leftovers from an earlier attempt that failed, so the copies
							// below start from empty files.
							contentRollupDirectory.Clear();

							IO3EDataFile snapshotDataDhBlank = null;
							IO3EDataFile metadataDhBlank = null;
							try
							{
								metadataDhBlank = CopyFileToDirectory(_metadataFile, contentRollupDirectory);
								_logger.Debug("Created new auxiliary snapshot files");
								_logger.Debug("Merging synthetic base snapshot file to temporary location");
								progressCallback(0, "Copying base image snapshot file to the temporary location");

								var previousSyntheticBaseInternal = (IO3EVolumeSnapshotInternal)this.PreviousSyntheticBaseSnapshot;
								// The base data is copied under this snapshot's own data file
								// name, so the rename below places it where _snapshotFile lived.
								snapshotDataDhBlank = CopyFileToDirectory(
									previousSyntheticBaseInternal.SnapshotDataFile, 
									contentRollupDirectory,
									O3EPath.GetNameFromFullPath(_snapshotFile.FullPath));
								
								// Progress is in bytes, counted as set bits times 8192. For
								// example, 1000 allocated blocks report 8,192,000.
								var currentSyntheticBaseAllocationsBytes = ((IO3EVolumeSnapshot)previousSyntheticBaseInternal).GetAllocatedBlocks().CountSetBits() * 8192ul;
								progressCallback(currentSyntheticBaseAllocationsBytes, "Copying base image snapshot file to the temporary location");

								_logger.Debug("Applying incremental changes from this snapshot");
								progressCallback(0, "Applying incremenal changes to the base image snapshot");

								using (var snapshotDataFileReader = _snapshotFile.StartReading())
								{
									using (var snapshotDataDhBlankWriter = snapshotDataDhBlank.StartWriting())
									{
										snapshotDataFileReader.MergeTo(snapshotDataDhBlankWriter, CancellationToken.None);
									}
								}

								currentSyntheticBaseAllocationsBytes = GetIndividualBitmap().CountSetBits() * 8192ul;
								progressCallback(currentSyntheticBaseAllocationsBytes, "Applying incremenal changes to the base image snapshot");
								_logger.Debug("New merged snapshot file has been created");
							}
							catch
							{
								contentRollupDirectory.Delete();
								throw;
							}

							_logger.Debug("Deleting existing snapshot files, hopefully we will not fail here");

							// Well we are inside snapshot specification lock (here will be also table lock in transaction)
							// and there is enough time befor first write operation to format all necesary data structures in the new synthetich base image file
							// so I believe everything will be fine
							_metadataFile.Delete();
							_snapshotFile.Delete();

							_logger.Debug("Existing snapshot files have been deleted");
							_logger.Debug("Putting new snapshot files to original location");

							// The fields are swapped after the renames, so the specification and
							// bitmap writes below go into the new metadata file.
							metadataDhBlank.Rename(O3EPath.Combine(contentDirectoryName, O3EPath.GetNameFromFullPath(metadataDhBlank.FullPath)));
							snapshotDataDhBlank.Rename(O3EPath.Combine(contentDirectoryName, O3EPath.GetNameFromFullPath(snapshotDataDhBlank.FullPath)));
							_metadataFile = metadataDhBlank;
							_snapshotFile = snapshotDataDhBlank;

							_logger.Debug("Updating snapshot metadata");
							var specification = Specification;
							// From here on the snapshot stands alone as a base. With
							// DependsOnSyntheticBase false, readers and GetCumulativeBitmap no
							// longer consult any other snapshot.
							specification.IsSyntheticBase = true;
							specification.DependsOnSyntheticBase = false;
							specification.PreviousSyntheticBaseSnapshotName = null;
							this.WriteSpecificationToFile(specification);

							_logger.Debug("Updating snapshot bitmap");
							// Both bitmaps are set to the merged cumulative bitmap.
							// UpdateIndividualBitmap also recomputes Size from it, so Size covers
							// the whole merged image.
							this.UpdateCumulativeBitmap(snapshotBitmap);
							this.UpdateIndividualBitmap(snapshotBitmap);
							contentRollupDirectory.Delete();
							_logger.Debug("Merge with previous synthetic base completed");
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes next snapshot.
		/// </summary>
		/// <param name="nextSnapshotName">
		/// Name of the next snapshot.
		/// </param>
		public void RemoveNextSnapshot(string nextSnapshotName)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						var specification = this.Specification;
						specification.NextSnapshotNames.Remove(nextSnapshotName);

						if (_nextSnapshots != null)
						{
							// In-memory entries are matched ignoring case, while the name list
							// above uses exact matching.
							var toRemove = _nextSnapshots.Where(x => string.Compare(x.Specification.Name, nextSnapshotName, StringComparison.OrdinalIgnoreCase) == 0).ToList();
							foreach (var nextSnapshot in toRemove)
							{
								_nextSnapshots.Remove(nextSnapshot);
							}
						}

						WriteSpecificationToFile(specification);
					}
				}
			}
		}

		/// <summary>
		/// Sets the incremental parent.
		/// </summary>
		/// <param name="previousSnapshot">
		/// The previous snapshot.
		/// </param>
		public void SetPreviousSnapshot(IO3EVolumeSnapshot previousSnapshot)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						var specifiedPreviousSnapshotName = previousSnapshot != null ? previousSnapshot.Specification.Name : null;
						if (specifiedPreviousSnapshotName == null)
						{
							_logger.Trace("Resetting previous O3E volume snapshot of current snapshot '{0}' to null", Specification.Name);
						}

						var specification = Specification;
						specification.PreviousSnapshotName = specifiedPreviousSnapshotName;
						// The number is the registry hash of the parent's name, and 0 when there
						// is no parent.
						specification.PreviousSnapshotNumber = specifiedPreviousSnapshotName != null ? (ulong)_volumeSnapshotRegistry.CalculateVolumeSpecificationHash(specifiedPreviousSnapshotName) : 0;
						WriteSpecificationToFile(specification);

						// Assign here to prevent loading in future
						_previousSnapshot = previousSnapshot;
					}
				}
			}
		}

		/// <summary>
		/// Sets the previous synthetic base.
		/// </summary>
		/// <param name="previousSyntheticBaseSnapshot">
		/// The previous snapshot.
		/// </param>
		public void SetPreviousSyntheticBase(IO3EVolumeSnapshot previousSyntheticBaseSnapshot)
		{
			if (!_deleted)
			{
				lock (GetSpecificationLock())
				{
					if (!_deleted)
					{
						var specifiedPreviousSyntheticBaseSnapshotName = previousSyntheticBaseSnapshot != null ? previousSyntheticBaseSnapshot.Specification.Name : null;
						if (specifiedPreviousSyntheticBaseSnapshotName == null)
						{
							_logger.Trace("Resetting previous synthetic base O3E volume snapshot of current snapshot '{0}' to null", Specification.Name);
						}

						var specification = Specification;
						specification.PreviousSyntheticBaseSnapshotName = specifiedPreviousSyntheticBaseSnapshotName;
						this.WriteSpecificationToFile(specification);

						// Assign here to prevent loading in future
						_previousSyntheticBaseSnapshot = previousSyntheticBaseSnapshot;
						// Marks the value as resolved, so a null argument is not searched for
						// again later.
						_previousSyntheticBaseSnapshotFound = true;
					}
				}
			}
		}

		/// <summary>
		/// Gets the cumulative allocation bitmap for the volume.
		/// </summary>
		public IBitmap GetAllocatedBlocks()
		{
			return GetCumulativeBitmap();
		}

		public IBitmap GetIndividualAllocatedBlocks()
		{
			return this.GetIndividualBitmap();
		}

		/// <summary>
		/// Finds reader max block offset within the individual bitmaps of the chain snapshots and returns the address of the last block.
		/// For example if this is only snapshot in the chain and it has one block in extent [5-1], then this method returns 5.
		/// Starting address is always 0.
		/// This method forces all chain snapshots to be loaded.
		/// </summary>
		/// <returns>
		/// The cumulative bitmap max block offset.
		/// </returns>
		public ulong GetMaxBlockOffset()
		{
			// This is a perhaps slow operation but cannot use previous cumulative bitmap since that bitmap
			// might have be updated very recently (by the synthetic base process for example)
			// and we do not want to deadlock here waiting for all synthetic base wrtes to be finished
			IList<IO3EVolumeSnapshot> chain = GetChain();

			// Last() throws InvalidOperationException if any snapshot in the chain has an empty
			// individual bitmap. An extent starting at 5 with length 3 gives 7.
			var boundingIndex = chain
				.Cast<IO3EVolumeSnapshotInternal>()
				.Select(x => x.GetIndividualBitmap().EnumerateExtents().Last())
				.Max(x => x.Index + x.Length - 1);

			return boundingIndex;
		}

		/// <summary>
		/// Finds reader max block offset within the individual bitmap of volume snapshot and returns the address of the last block.
		/// For example if this snapshot has one block in extent [5-1], then this method returns 5.
		/// Starting address is always 0.
		/// </summary>
		/// <returns>
		/// The individual bitmap max block offset.
		/// </returns>
		public ulong GetIndividualMaxBlockOffset()
		{
			// Throws InvalidOperationException on an empty bitmap. Index 5, length 1 gives 5;
			// index 5, length 3 gives 7.
			var boundingIndex = GetIndividualBitmap().EnumerateExtents().Last();

			var boundingIndexPlus = boundingIndex.Index + boundingIndex.Length - 1;

			return boundingIndexPlus;
		}

		/// <summary>
		/// Makes the snapshot completed from its parent.
		/// </summary>
		/// <param name="completeSnapshot">The complete snapshot.</param>
		public void MakeCompletedFromParentSnapshot(IO3EVolumeSnapshotInternal completeSnapshot)
		{
			lock (_completionLock)
			{
				// Incomplete takes _completionLock again. This works because the lock is
				// re-entrant, and holding it across the check keeps concurrent completions from
				// both doing the work.
				if (!Incomplete)
				{
					// This means that there is no job for this method.
					// We allow to avoid excessive exceptions logging on the concurrently created snapshots
					// To make sure above by statement is safe we need to keep the _completionLock while the snapshot specification is loading as it happens now
					return;
				}

				_logger.Debug("O3E volume snapshot '{0}' is incomplete however its previous snapshot '{1}' is complete. Resolving incomplete snapshot", Specification.Name, completeSnapshot.Specification.Name);

				var specification = Specification;
				// The new base is the parent itself when the parent is a synthetic base, and
				// otherwise the parent's own base.
				specification.PreviousSyntheticBaseSnapshotName = completeSnapshot.Specification.IsSyntheticBase
					? completeSnapshot.Specification.Name
					: completeSnapshot.Specification.PreviousSyntheticBaseSnapshotName;
				specification.DependsOnSyntheticBase = true;
				specification.IsSyntheticBase = false;
				WriteSpecificationToFile(specification);

				// Resolves using the name just written, so the cached synthetic base matches the
				// new specification.
				ResolvePreviousSyntheticBaseSnapshot();

				// When the parent is itself a synthetic base, the composite reader already
				// supplies the missing data, so only the flag changes.
				if (completeSnapshot.Specification.IsSyntheticBase)
				{
					_logger.Debug("Complete snapshot is synthetic base image. Don't need to do any cloning/merging operations");
					MarkComplete();
					return;
				}

				var incompleteSnapshotFileName = this._snapshotFile.FullPath;
				var incompleteSnapshotFileNameBackup = O3EPath.Combine(O3EPath.GetParent(incompleteSnapshotFileName), "snapshot-incomplete");

				// The same file object is renamed, so incompleteSnapshotFile and _snapshotFile
				// both point to "snapshot-incomplete" until the swap below. The catch block relies
				// on this to rename it back to the original name.
				this._snapshotFile.Rename(incompleteSnapshotFileNameBackup);

				var incompleteSnapshotFile = _snapshotFile;
				IO3EDataFile snapshotDataFileBlank = null;

				try
				{
					// Compliting the snapshot here could be a long process because we must read all writes in this snapshot
					// from a storage device and write them to volume snapshot blank
					var complteSnapshotFileNameBlank = O3EPath.Combine(O3EPath.GetParent(incompleteSnapshotFileName), "snapshot-blank");
					var snapshotDataFileDhBlank = this._volumeSnapshotRegistry.CreateOrOpenDataFile(Device, complteSnapshotFileNameBlank, O3EContentType.SequentialData);

					try
					{
						// For now we hope that files have proper lenght and data zeroed areas to present
						// junk in passthrough areas
						using (var srcReader = completeSnapshot.SnapshotDataFile.StartReading())
						{
							using (var dstWriter = snapshotDataFileDhBlank.StartWriting())
							{
								srcReader.MergeTo(dstWriter, CancellationToken.None);
							}
						}
					}
					catch
					{
						snapshotDataFileDhBlank.Delete();
						throw;
					}

					snapshotDataFileBlank = snapshotDataFileDhBlank;

					IBitmap individualBitmap = GetIndividualBitmap();
					IncludeChangesFromIncompleteSnapshot(incompleteSnapshotFile, snapshotDataFileBlank);
					// false excludes the parent's synthetic base, so the result is the parent's
					// own cumulative bitmap plus this snapshot's blocks.
					IBitmap cumulativeBitmap = completeSnapshot.GetCumulativeBitmap(false);
					var cumulativeBitmapResult = individualBitmap;
					cumulativeBitmapResult.Merge(cumulativeBitmap);
					this.UpdateCumulativeBitmap(cumulativeBitmapResult);

					snapshotDataFileBlank.Rename(incompleteSnapshotFileName);

					var oldSnapshotDataFile = _snapshotFile;
					_snapshotFile = snapshotDataFileBlank;

					// At this point if someone is accessing this snapshot while the files are deleted it
					// becomes a great problem. Though I think qestion is well allocated and should be resolved by storage device caching modes.
					MarkComplete();
					oldSnapshotDataFile.Delete();
				}
				catch
				{
					incompleteSnapshotFile.Rename(incompleteSnapshotFileName);
					_snapshotFile = incompleteSnapshotFile;

					if (snapshotDataFileBlank != null)
					{
						snapshotDataFileBlank.Delete();
					}
					throw;
				}

				_logger.Debug("O3E volume snapshot '{0}' has been completed successfully", Specification.Name);
			}
		}

		/// <summary>
		/// Gets the individual bitmap.
		/// </summary>
		/// <returns>
		/// The deserialized individual bitmap.
		/// </returns>
		public IBitmap GetIndividualBitmap()
		{
			O3EVolumeSnapshotMetadataContainer volumeSnapshotContainer = ReadMetadataContainer(false);
			using (MemoryStream ms = new MemoryStream(volumeSnapshotContainer.IndividualBitmap))
			{
				// A new bitmap is built on every call, so callers may change it without affecting
				// the stored copy.
				var newBomb = new SparseBitmap(0);
				newBomb.Load(ms);

				return newBomb;
			}
		}

		/// <summary>
		/// Gets the writable bitmap.
		/// </summary>
		/// <returns>
		/// The deserialized writable bitmap.
		/// </returns>
		public IBitmap GetWritableBitmap()
		{
			IBitmap bitList;

			O3EVolumeSnapshotMetadataContainer volumeSnapshotContainer = ReadMetadataContainer(false);
			if (volumeSnapshotContainer.WritableBitmap != null)
			{
				using (MemoryStream ms = new MemoryStream(volumeSnapshotContainer.WritableBitmap))
				{
					bitList = new SparseBitmap(0);
					bitList.Load(ms);

					return bitList;
				}
			}

			// The empty bitmap has Count 0, which makes StartReadingWithPreviousWrites fall back
			// to plain reading.
			_logger.Warn("Snapshot '{0}' does not have writable bitmap so empty bitmap will be returned", this.Specification.Name);

			bitList = new SparseBitmap(0);
			return bitList;
		}

		/// <summary>
		/// Gets the cumulative bitmap.
		/// </summary>
		/// <param name="includePreviousSyntheticBaseBitmap">Override the merge behaviour to include the previous synthetic base image.</param>
		/// <returns>
		/// The cumulative bitmap containing blocks dhBlank from child snapshots.
		/// </returns>
		public IBitmap GetCumulativeBitmap(bool includePreviousSyntheticBaseBitmap = true)
		{
			// Throws for orphaned or incomplete snapshots, since Status reports both as missing
			// previous.
			if(this.Status.HasFlag(O3EVolumeSnapshotStatus.PreviousSnapshotMissing))
			{
				throw new InvalidOperationException("Cannot get cumulative bitmap of orphaned snapshot");
			}
			IBitmap mainBitmap;

			var volumeSnapshotContainer = ReadMetadataContainer(false);
			using (var ms = new MemoryStream(volumeSnapshotContainer.CumulativeBitmap))
			{
				mainBitmap = new SparseBitmap(0);
				mainBitmap.Load(ms);
			}

			// Without a synthetic base dependency, or with the argument false, only the stored
			// cumulative bitmap is returned.
			var shouldIncludePreviousSnapshot = this.Specification.DependsOnSyntheticBase & includePreviousSyntheticBaseBitmap;

			if (shouldIncludePreviousSnapshot)
			{
				IBitmap syntheticMainBitmap = ((IO3EVolumeSnapshotInternal)this.PreviousSyntheticBaseSnapshot).GetCumulativeBitmap(false);

				// The result is sized to the larger of the two bitmaps so that blocks of both fit.
				var mergedBitmapSize = Math.Max(syntheticMainBitmap.Count, mainBitmap.Count);
				IBitmap mergedBitmap = new SparseBitmap(mergedBitmapSize);
				mergedBitmap.Merge(mainBitmap);
				mergedBitmap.Merge(syntheticMainBitmap);

				return mergedBitmap;
			}

			return mainBitmap;
		}

		/// <summary>
		/// Resolves the synthetic base. Search is performed in revert order from the beginning snapshot of the chain.
		/// Intended to be used ot recalculate the previous snapshot after snapshot merge.
		/// </summary>
		public void ResolvePreviousSyntheticBaseSnapshot()
		{
			_previousSyntheticBaseSnapshot = FindPreviousSyntheticBaseSnapshot();
		}

		/// <summary>
		/// Deletes the snapshot directory.
		/// </summary>
		private void DeleteSnapshotDirectory()
		{
			var contentParent = O3EPath.GetParent(this._snapshotFile.FullPath);

			var contentDirectory = Device.OpenDirectory(contentParent, false, true);

			// The snapshot's own directory goes first. The parent directory is removed only when
			// nothing else is left in it.
			contentDirectory.Delete();

			// Do not delete PAC folder if it contains other snapshots.
			contentParent = O3EPath.GetParent(contentParent);

			if (Device.DirectoryExists(contentParent))
			{
				// The static lock makes the emptiness test and the deletion of the shared parent
				// directory one step for all instances in this process.
				lock (_deleteSnapshotDirectoryOperationLock)
				{
					if (Device.DirectoryExists(contentParent))
					{
						contentDirectory = Device.OpenDirectory(contentParent, false, true);

						if (contentDirectory.IsEmpty())
						{
							contentDirectory.Delete();
						}
					}
				}
			}
		}

		/// <summary>
		/// Updates snapshot size.
		/// Updates the size field based on the individual bitmap size and writes specification.
		/// </summary>
		private void UpdateSnapshotSize()
		{
			ulong sizePrev, sizeNow;

			lock (GetSpecificationLock())
			{
				var specification = this.Specification;
				sizePrev = specification.Size;
				// Size is allocated blocks times 8192 bytes. Three set bits give 24,576.
				specification.Size = (ulong)this.GetIndividualBitmap().CountSetBits() * 8192ul;
				sizeNow = specification.Size;
				WriteSpecificationToFile(specification);
			}

			// The event is raised after the lock is released, so handlers do not run under the
			// specification lock.
			if (SnapshotSizeUpdated != null)
			{
				SnapshotSizeUpdated(sizePrev, sizeNow);
			}
		}

		/// <summary>
		/// Refreshes the specification.
		/// For performance reasons uses in-memory cache of the specification that was previously acquired.
		/// </summary>
		/// <param name="forceReadFromOrigin">
		/// Force reading from the origin.
		/// </param>
		/// <returns>
		/// The updated specification.
		/// </returns>
		private O3EVolumeSnapshotSpecification ReadSpecificationFromFile(bool forceReadFromOrigin = false)
		{
			if (_specification == null || forceReadFromOrigin)
			{
				lock (GetSpecificationLock())
				{
					// With caching enabled, even a forced refresh returns the cached specification
					// and does not read the file.
					if (LowLevelConfiguration.EnableMetadataCaching)
					{
						this._specification = MetadataCachingService.GetVolumeSnapshotSpecification(this._snapshotIdentifier.ToString());

						if (this._specification != null)
						{
							_performanceCounters.LoadedVolumeSnapshotSpecificationFromCacheCounter.RecordValue(1);
							return _specification;
						}
					}

					// The deleted check comes only after the cache, so only reads that reach the
					// file throw.
					if (_deleted)
					{
						throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
					}

					// Reading with true sets _specification, both headers and the cache entries as
					// a side effect.
					ReadMetadataContainer(true);
					_performanceCounters.LoadedVolumeSnapshotSpecificationFromO3ECounter.RecordValue(1);
				}
			}
			else
			{
				_performanceCounters.LoadedVolumeSnapshotSpecificationFromMemoryCounter.RecordValue(1);
			}

			return _specification;
		}

		/// <summary>
		/// Writes the specification contract.
		/// Uses caching if this feature is enabled by the configuration
		/// </summary>
		/// <param name="specification">
		/// The specification.
		/// </param>
		private void WriteSpecificationToFile(O3EVolumeSnapshotSpecification specification)
		{
			// We always replace it event if DataContract is the same (because size is really variable)
			_specification = specification;

			// Doing this because O3E implementation does not provide two-step updates anyway
			// So we are doing our work on w/e as is basis
			var containerPre = this.ReadMetadataContainer(false);
			containerPre.Specification = _specification;

			WriteMetadataContainer(containerPre);

			if (LowLevelConfiguration.EnableMetadataCaching)
			{
				MetadataCachingService.UpdateSpecification(specification);
			}
		}

		/// <summary>
		/// Verifies if the provided snapshot is in the chain.
		/// Added as a precondition to executed functions.
		/// </summary>
		/// <param name="snapshot">
		/// The snapshot.
		/// </param>
		/// <param name="chain">
		/// The chain.
		/// </param>
		/// <exception cref="ArgumentException">
		/// Throws when there is no such snapshot in chain.
		/// </exception>
		private void VerifySnapshotIsInChain(IO3EVolumeSnapshot snapshot, IList<IO3EVolumeSnapshot> chain)
		{
			if (!chain.Contains(snapshot))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, O3ELocalization.SnapshotInWrongChain, snapshot.Specification.Name, Specification.Name), "snapshot");
			}
		}

		/// <summary>
		/// Gets the snapshot chain where calling snapshot is the ending node.
		/// </summary>
		/// <returns>
		/// The list of snapshots ordered by estimated time in certain O3E volume snapshot chain. 
		/// This collection can be lazily loaded (depedning on the volume snapshot registry design).
		/// </returns>
		private IList<IO3EVolumeSnapshot> GetChain()
		{
			var result = new List<IO3EVolumeSnapshot>();

			// This ordering depends on that each incremental snapshot knows the name(number) of direct parent
			for (IO3EVolumeSnapshot current = this; current != null; current = current.PreviousSnapshot)
			{
				result.Add(current);
			}

			return result;
		}

		/// <summary>
		/// Finds the previous snapshot. Slow method since relies on backup parallel chain.
		/// </summary>
		/// <returns>
		/// Found incremental parent snapshot if any.
		/// </returns>
		private IO3EVolumeSnapshot FindPreviousSnapshot()
		{
			var parentSnapshotName = Specification.PreviousSnapshotName;

			// A configured parent name that cannot be found is logged and returns null. This is
			// the case Status reports as PreviousSnapshotMissing.
			IO3EVolumeSnapshot foundSnapshot = string.IsNullOrEmpty(parentSnapshotName) ? null : _volumeSnapshotRegistry.FindSnapshotByName(parentSnapshotName);
			if (foundSnapshot == null && !string.IsNullOrEmpty(parentSnapshotName))
			{
				_logger.Error(
					"Could not find previous snapshot '{0}' of current snapshot '{1}'",
					parentSnapshotName,
					Specification.Name);
			}

			return foundSnapshot;
		}

		/// <summary>
		/// Finds the previous synthetic base snapshot. Slow method since relies on backup parallel chain.
		/// </summary>
		/// <returns>
		/// Found synthetic base parent snapshot if any.
		/// </returns>
		private IO3EVolumeSnapshot FindPreviousSyntheticBaseSnapshot()
		{
			var syntheticBaseSnapshotName = Specification.PreviousSyntheticBaseSnapshotName;
			IO3EVolumeSnapshot foundSyntheticBaseSnapshot = null;

			if (Specification.DependsOnSyntheticBase)
			{
				if (!string.IsNullOrEmpty(syntheticBaseSnapshotName))
				{
					foundSyntheticBaseSnapshot = _volumeSnapshotRegistry.FindSnapshotByName(syntheticBaseSnapshotName);

					if (foundSyntheticBaseSnapshot == null)
					{
						_logger.Error(
							"Could not find previous synthetic base snapshot '{0}' of current snapshot '{1}'",
							syntheticBaseSnapshotName,
							Specification.Name);
					}
				}
				else
				{
					//We should go at least one additional step. E.g. we are in snapshot 3, snapshot 2 has been converted to synthetic base, we must not stop the search on snapshot3. We must also check snapshot2 and look for its synthetic base
					var currentSnapshot = (O3EVolumeSnapshot)this;
					// Walks back until a base is found or the chain ends. If a named base cannot
					// be found in the registry, the walk continues to older snapshots.
					while (true)
					{
						var previousSnapshot = currentSnapshot.PreviousSnapshot;

						if (previousSnapshot != null)
						{
							currentSnapshot = (O3EVolumeSnapshot)previousSnapshot;

							if (currentSnapshot.Specification.IsSyntheticBase)
							{
								foundSyntheticBaseSnapshot = currentSnapshot;
							}
							else if (string.IsNullOrEmpty(currentSnapshot.Specification.PreviousSyntheticBaseSnapshotName) == false)
							{
								//If we found a snapshot that is the parent of the synthetic base, then we use this to boost the search. The synthetic base cant be a parent of this.
								foundSyntheticBaseSnapshot = this.VolumeSnapshotRegistry.FindSnapshotByName(currentSnapshot.Specification.PreviousSyntheticBaseSnapshotName);
							}

							if (foundSyntheticBaseSnapshot != null)
							{
								// The found name is stored, so the next resolution uses the direct
								// lookup branch instead of walking the chain.
								var specification = Specification;
								specification.PreviousSyntheticBaseSnapshotName = foundSyntheticBaseSnapshot.Specification.Name;

								WriteSpecificationToFile(specification);
								break;
							}
						}
						else
						{
							break;
						}
					}
				}
			}

			return foundSyntheticBaseSnapshot;
		}

		/// <summary>
		/// Finds the next snapshots. Slow method since relies on backup parallel chain.
		/// </summary>
		/// <returns>
		/// Found next snapshots if any.
		/// </returns>
		private IList<IO3EVolumeSnapshot> FindNextSnapshots()
		{
			var result = new List<IO3EVolumeSnapshot>();
			var nextSnapshotNames = Specification.NextSnapshotNames;

			foreach (var nextSnapshotName in nextSnapshotNames)
			{
				IO3EVolumeSnapshot nextSnapshot = _volumeSnapshotRegistry.FindSnapshotByName(nextSnapshotName);

				// Names that cannot be found are logged and skipped, so the result can be shorter
				// than the name list.
				if (nextSnapshot == null)
				{
					_logger.Error(
						"Could not find next snapshot '{0}' of current snapshot '{1}'",
						nextSnapshotName,
						Specification.Name);
				}
				else
				{
					result.Add(nextSnapshot);
				}
			}

			return result;
		}

		private CustomMetadataSpecification GetCustomMetadataSpecification()
		{
			CustomMetadataSpecification value;
			if (_customMetadataSpecification.TryGetTarget(out value))
			{
				return value;
			}

			var volumeSnapshotContainer = ReadMetadataContainer(false);

			// Held only through a weak reference, so the container is read again once the
			// collector drops it.
			value = volumeSnapshotContainer.CustomMetadata;
			_customMetadataSpecification.SetTarget(value);

			return value;
		}

		private readonly WeakReference<CustomMetadataSpecification> _customMetadataSpecification = new WeakReference<CustomMetadataSpecification>(null);

		private void UpdateCumulativeBitmap(IBitmap modifiedBitmap)
		{
			O3EVolumeSnapshotMetadataContainer volumeSnapshotContainer = ReadMetadataContainer(false);

			using (MemoryStream ms = new MemoryStream())
			{
				modifiedBitmap.Save(ms);
				volumeSnapshotContainer.CumulativeBitmap = ms.ToArray();
			}

			WriteMetadataContainer(volumeSnapshotContainer);
		}

		/// <summary>
		/// Includes the changes that were made to incomplete snapshot while complete parent operation was in progress.
		/// </summary>
		/// <param name="incompleteSnapshotFile">
		/// The incomplete snapshot file.
		/// </param>
		/// <param name="snapshotDataFileBlank">
		/// The snapshot data file blank.
		/// </param>
		private static void IncludeChangesFromIncompleteSnapshot(IO3EDataFile incompleteSnapshotFile, IO3EDataFile snapshotDataFileBlank)
		{
			using (IO3EDataFileReader reader = incompleteSnapshotFile.StartReading())
			{
				using (IO3EDataFileWriter writer = snapshotDataFileBlank.StartWriting())
				{
					reader.MergeTo(writer, CancellationToken.None);
				}
			}
		}

		/// <summary>
		/// Marks the complete.
		/// </summary>
		private void MarkComplete()
		{
			lock (_completionLock)
			{
				var specification = this.Specification;
				specification.Incomplete = false;
				this.WriteSpecificationToFile(specification);
			}
		}

		private string GetUncommittedMarkerFullPath()
		{
			var snapshotDirectoryPath = O3EPath.GetParent(_snapshotFile.FullPath);
			// The marker lives in the snapshot directory. Its presence makes Deleted report true.
			var uncommittedMarkerPath = O3EPath.Combine(snapshotDirectoryPath, "condemned");

			return uncommittedMarkerPath;
		}

		private object GetSpecificationLock()
		{
			// Throws KeyNotFoundException if the constructor did not register the identifier.
			// Instances with the same identifier string lock on the same object, so they serialize
			// against each other. Monitor locks are re-entrant, which lets nested helpers such as
			// WriteSpecificationToFile and FindPreviousSyntheticBaseSnapshot lock again on the
			// same thread.
			return _perNameSpecificationLocks[_snapshotIdentifier.ToString()];
		}

		private IO3EJustAnotherLayerOfSnapshotDataFileReader CreateSnapshotDataFileReader(O3ERecordProcessingPipelineParameters parameters)
		{
			IO3EJustAnotherLayerOfSnapshotDataFileReader dataReader;
			// The composite reader takes blocks from this file where the cumulative bitmap,
			// without the base, is set, and from the base file elsewhere. The block size depends
			// on whether the pipeline encrypts.
			if (Specification.DependsOnSyntheticBase)
			{
				dataReader = new O3ECompositeSnapshotDataFileReader(
					_snapshotFile.StartReading(),
					((O3EVolumeSnapshot)this.PreviousSyntheticBaseSnapshot)._snapshotFile.StartReading(),
					(ISparseBitmap)GetCumulativeBitmap(false),
					parameters.Encrypt ? (uint)Replay.Common.O3E.Contracts.O3EConstants.BlockSize : 8192u);
			}
			else
			{
				dataReader = new O3EStandaloneSnapshotDataFileReader(
					_snapshotFile.StartReading());
			}
			return dataReader;
		}

		private IO3EDataFile CopyFileToDirectory(IO3EDataFile dataFile, IO3EDirectory targetDirectory)
		{
			return this.CopyFileToDirectory(dataFile, targetDirectory, O3EPath.GetNameFromFullPath(dataFile.FullPath));
		}

		private IO3EDataFile CopyFileToDirectory(IO3EDataFile dataFile, IO3EDirectory targetDirectory, string targetFileName)
		{
			// The copy keeps the source content type. Data is copied with MergeTo, the same
			// routine used for merging elsewhere in this class.
			IO3EDataFile targetDataFile = this.VolumeSnapshotRegistry.CreateOrOpenDataFile(Device, O3EPath.Combine(targetDirectory.FullPath, targetFileName), dataFile.ContentType);

			using (IO3EDataFileReader reader = dataFile.StartReading())
			{
				using (IO3EDataFileWriter writer = targetDataFile.StartWriting())
				{
					reader.MergeTo(writer, CancellationToken.None);
				}
			}

			return targetDataFile;
		}

		/// <summary>
		/// Reads the metadata container.
		/// </summary>
		/// <param name="updateInMemoryStructs">
		/// if set to <c>true</c> [update in memory structs].
		/// </param>
		/// <returns>
		/// The O3E volume snapshot metadata container.
		/// </returns>
		private O3EVolumeSnapshotMetadataContainer ReadMetadataContainer(bool updateInMemoryStructs)
		{
			var reader = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(this._metadataFile);
			var result = reader.ReadDataContract();

			if (updateInMemoryStructs)
			{
				// Expects a "header" entry written by WriteVolumeImageHeader. Without it this
				// indexer fails and nothing in memory is updated.
				_specification = result.Specification;
				_volumeImageHeader = (VolumeImageHeader)result.CustomMetadata.CustomMetadata["header"];
				_volumeImageHeaderLight = new VolumeImageHeaderLight
				{
					DisplayName = _volumeImageHeader.DisplayName,
					Name = _volumeImageHeader.Name,
					ReplayInfo = _volumeImageHeader.ReplayInfo,
					AgentId = _volumeImageHeader.Metadata.AgentId
				};

				if (LowLevelConfiguration.EnableMetadataCaching)
				{
					MetadataCachingService.AddVolumeImageHeader(_volumeImageHeader);
					MetadataCachingService.AddSpecification(_specification);
					MetadataCachingService.AddVolumeImageHeaderLight(_volumeImageHeaderLight);
				}
			}

			return result;
		}

		private void WriteMetadataContainer(O3EVolumeSnapshotMetadataContainer metadataContainer)
		{
			var writer = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(this._metadataFile);
			writer.WriteDataContract(metadataContainer);
		}
	}
}
