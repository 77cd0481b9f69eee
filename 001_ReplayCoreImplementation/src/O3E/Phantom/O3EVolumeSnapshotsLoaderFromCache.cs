namespace Replay.Core.Implementation.O3E.Phantom
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	using Replay.Core.Contracts.O3E.Phantom;
	using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
	using Replay.Common.O3E.Phantom.Contracts;
	using Replay.Common.Contracts;
	using Replay.Common.O3E.Phantom.Contracts.Storage;
	using Replay.Common.O3E.Phantom.Implementation;
	using Replay.Common.O3E.Phantom.Implementation.Internal;
	using Replay.Logging;

	// This is a kind of crazy code, but it resembles what O3ERepositoryLoaderHybrid looks like
	// Remember (!) that raw data storage is just an implementation detail of full level metadata caching now
	// Sample load info structure:
	//   * Load info
	//     * Device A (performance/high performance/backup storage)
	//       * Agent 1
	//         * Volume 1
	//           * Epoch 1
	//           * Epoch 2
	//           * Epoch 3
	//         * Volume 2
	//           * Epoch 1
	//           * Epoch 2
	//         * Volume 3
	//           * Epoch 1
	//           * Epoch 2
	//           * Epoch 3
	//     * Device B (capacity/capacity1/capacity2/high performance/backup storage)...
	internal class O3EVolumeSnapshotsLoaderFromCache : IO3EVolumeSnapshotsLoader
	{
		/// <summary>
		/// Class to indicate that scheduled snapshot deletion should be executed
		/// </summary>
		[SuppressMessage(
			"Microsoft.Design",
			"CA1032:ImplementStandardExceptionConstructors",
			Justification = "This is very internal thing")]
		[SuppressMessage(
			"Microsoft.Usage",
			"CA2237:MarkISerializableTypesWithSerializable",
			Justification = "This is very internal thing")]
		[SuppressMessage(
			"Microsoft.Design",
			"CA1064:ExceptionsShouldBePublic",
			Justification = "This is very internal thing")]
		private class SnapshotIsMarkedForDeletionException : Exception
		{
			/// <summary>
			/// Constructor
			/// </summary>
			public SnapshotIsMarkedForDeletionException()
			{
			}
		}

		/// <summary>
		/// Logger shared by all class instances
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Storage devices
		/// </summary>
		private readonly IO3EDeviceInternal[] _devices;

		/// <summary>
		/// Low level configuration
		/// </summary>
		private readonly O3ELowLevelConfiguration _lowLevelConfiguration;

		/// <summary>
		/// Snapshot registry
		/// </summary>
		private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;

		/// <summary>
		/// Temporary solution with new UI metadata caching
		/// </summary>
		private readonly IO3EMetadataCachingService _metadataCachingService;

		/// <summary>
		/// Repository id
		/// </summary>
		private readonly O3ERepositoryId _repositoryId;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="lowLevelConfiguration">Phantom low level configuration instance</param>
		/// <param name="volumeSnapshotRegistry">Internal instance of volume snapshot registry</param>
		/// <param name="metadataCachingService">Phantom metadata caching service instance</param>
		/// <param name="repositoryId">Repository id</param>
		/// <param name="devices">Array of devices which contains virtual disk to load</param>
		public O3EVolumeSnapshotsLoaderFromCache(
			O3ELowLevelConfiguration lowLevelConfiguration,
			IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
			IO3EMetadataCachingService metadataCachingService,
			O3ERepositoryId repositoryId,
			params IO3EDeviceInternal[] devices)
		{
			_devices = devices;
			_lowLevelConfiguration = lowLevelConfiguration;
			_repositoryId = repositoryId;
			_volumeSnapshotRegistry = volumeSnapshotRegistry;
			_metadataCachingService = metadataCachingService;
		}

		/// <summary>
		/// Invoked when one of snapshots is loaded
		/// </summary>
		public event EventHandler<VolumeSnapshotsLoaderEventArgs> VolumeSnapshotLoaded;

		/// <summary>
		/// This function scans storage for O3E snapshots
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <param name="progressCallback">Progress callback</param>
		[SuppressMessage(
			"Microsoft.Maintainability",
			"CA1502:AvoidExcessiveComplexity",
			Justification = "Consequece of our architecture")]
		public void Load(CancellationToken cancellationToken, ProgressCallback progressCallback)
		{
			// ToDictionary throws on a duplicate key, so two cached entries sharing a name, or the
			// same agent/replay id/number, fail the whole load before any device is read.
			var allSpecifications = _metadataCachingService.GetSnapshotSpecifications()
				.ToDictionary(x => x.Name, x => x);
			
			// Header keys are "{agent}#{replay id}#{number}", e.g. agent A, id R, number 5 gives
			// "A#R#5"; a description's Name must match this form or its header lookup yields null.
			var allHeadersLight = _metadataCachingService.GetSnapshotHeadersLight()
				.ToDictionary(
					x => string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", x.AgentId, x.ReplayInfo.Id, x.ReplayInfo.Number),
					x => x);
			
			var allHeaders = _metadataCachingService.GetSnapshotHeaders()
				.ToDictionary(
					x => string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", x.Metadata.AgentId, x.ReplayInfo.Id, x.ReplayInfo.Number),
					x => x);
			
			var loadInfos = new Dictionary<IO3EDeviceInternal, IList<O3ESnapshotLoadInfo>>();
			
			foreach (var device in _devices)
			{
				var descriptions = _metadataCachingService.GetSnapshotDescriptions(device);
				// Snapshots without a cached specification or header still get a load info, with
				// null in those fields.
				loadInfos[device] = descriptions.Select(
					x =>
					new O3ESnapshotLoadInfo()
					{
						Description = x,
						Specification = allSpecifications.ContainsKey(x.Name) ? allSpecifications[x.Name] : null,
						HeaderLight = allHeadersLight.ContainsKey(x.Name) ? allHeadersLight[x.Name] : null,
						Header = allHeaders.ContainsKey(x.Name) ? allHeaders[x.Name] : null,
					}).ToList();
			}
			
			long snapshotsLoaded = 0;
			// The total counts every description, including ones later skipped, deleted or failed,
			// which never advance the counter.
			var snapshotsToLoad = loadInfos.Select(x => x.Value.Count).Sum();
			
			Action snapshotLoadedCallback = () =>
			{
				// The increment is atomic because this runs on parallel worker threads;
				// progressCallback is likewise called from those threads and can be called
				// concurrently.
				Interlocked.Increment(ref snapshotsLoaded);

				if (progressCallback != null)
				{
					progressCallback((ulong)snapshotsLoaded, (ulong)snapshotsToLoad);
				}
			};

			// Devices are loaded one after another; parallelism is only within a device. Devices
			// with no descriptions are skipped.
			foreach (var deviceLoadInfos in loadInfos)
			{
				if (deviceLoadInfos.Value.Count > 0)
				{
					LoadSnapshotsFromDevice(deviceLoadInfos.Value, deviceLoadInfos.Key, cancellationToken, snapshotLoadedCallback);
				}
			}
			
			// Reports completion explicitly, since skipped and failed snapshots leave the counter
			// below the total.
			if (progressCallback != null)
			{
				progressCallback((ulong)snapshotsToLoad, (ulong)snapshotsToLoad);
			}
		}

		private void LoadSnapshotsFromDevice(
			IEnumerable<O3ESnapshotLoadInfo> loadInfos,
			IO3EDeviceInternal device,
			CancellationToken cancellationToken,
			Action snapshotLoadedCallback)
		{
			// Leave it like this, because it also can allow to avoid storage group locks
			int threadsCount = Math.Min(Environment.ProcessorCount, 16);
			// The same limit and token apply to the agent loop and to each nested volume loop, so
			// the limit holds per loop, not for the whole load. E.g. 32 cores gives 16 per loop.
			// Cancellation makes Parallel.ForEach throw OperationCanceledException.
			var parallelOptions = new ParallelOptions()
			{
				MaxDegreeOfParallelism = threadsCount,
				CancellationToken = cancellationToken,
			};
			
			var groupOfAgents = loadInfos.GroupBy(x => x.Description.AgentId);
			Parallel.ForEach(
				groupOfAgents,
				parallelOptions,
				(agentSnapshots) =>
				{
					LoadSnapshotsForAgent(device, cancellationToken, snapshotLoadedCallback, agentSnapshots, parallelOptions);
				});
		}

		/// <summary>
		/// Load snapshots for a given agent
		/// </summary>
		/// <param name="device">Device which contains the snapshots</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <param name="snapshotLoadedCallback">Callback to invoke after each snapshot is loaded</param>
		/// <param name="perAgentSnapshots">Load infos of the agent's snapshots</param>
		/// <param name="parallelOptions">Options for parallel loading of volumes</param>
		private void LoadSnapshotsForAgent(
			IO3EDeviceInternal device,
			CancellationToken cancellationToken,
			Action snapshotLoadedCallback,
			IEnumerable<O3ESnapshotLoadInfo> perAgentSnapshots,
			ParallelOptions parallelOptions)
		{
			var groupOfVolumes = perAgentSnapshots.GroupBy(x => x.Description.DriverVolumeId);
			Parallel.ForEach(
				groupOfVolumes,
				parallelOptions,
				(volumeSnapshots) =>
				{
					// Volumes load in parallel, but one volume's snapshots load one at a time in
					// ascending epoch order.
					var orderedVolumeSnapshots = volumeSnapshots.OrderBy(x => x.Description.Epoch).ToList();
					foreach (var loadInfo in orderedVolumeSnapshots)
					{
						LoadVolumeSnapshot(device, cancellationToken, snapshotLoadedCallback, loadInfo);
					}
				});
		}

		/// <summary>
		/// Load details for volume specific snapshot
		/// </summary>
		/// <param name="device">Device which contains the disk</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <param name="snapshotLoadedCallback">Callback to invoke after snapshot is loaded</param>
		/// <param name="loadInfo">Info required for this method to plan/required to operate</param>
		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "If loading of one snap failed, we don't want to fail everything")]
		private void LoadVolumeSnapshot(
			IO3EDeviceInternal device,
			CancellationToken cancellationToken,
			Action snapshotLoadedCallback,
			O3ESnapshotLoadInfo loadInfo)
		{
			var remoteFolder = O3EPath.BuildSnapshotFilesLocationDirectoryPath(
				device,
				_repositoryId,
				loadInfo.Description.AgentId,
				loadInfo.Description.DriverVolumeId,
				loadInfo.Description.Epoch);
			// Opened outside the try, so a failure here is not logged and skipped like a load
			// failure; it leaves the parallel loop.
			var snapshotDirectory = device.OpenDirectory(
				remoteFolder,
				createIfNotExists: false,
				readOnly: false);

			try
			{
				// Checked per snapshot so cancellation stops between snapshots; the exception is
				// rethrown below rather than logged.
				cancellationToken.ThrowIfCancellationRequested();

				long beginTimeStamp = Stopwatch.GetTimestamp();
				bool loadSucceded = LoadSnapshotFromDescription(loadInfo, snapshotDirectory);
				// Ticks divided by Stopwatch.Frequency give seconds, e.g. 5,000,000 ticks at
				// 10,000,000 per second is 0.5 s.
				var loadTime = ((double)(Stopwatch.GetTimestamp() - beginTimeStamp)) / Stopwatch.Frequency;

				if (loadSucceded)
				{
					// This is really performance-heavy method, so we don't log much
					_logger.Trace(
						"Loaded O3E volume snapshot agent id '{0}', volume id '{1}', epoch '{2}' for '{3}'",
						loadInfo.Description.AgentId,
						loadInfo.Description.DriverVolumeId,
						loadInfo.Description.Epoch,
						TimeSpan.FromSeconds(loadTime));
					// Progress only advances for snapshots actually loaded.
					snapshotLoadedCallback();
				}
			}
			catch (SnapshotIsMarkedForDeletionException)
			{
				// Cache entries are reset and removed even when the directory is already gone.
				_metadataCachingService.UpdateVeryShortSnapshotDescription(
					loadInfo.Description.AgentId,
					loadInfo.Description.DriverVolumeId,
					loadInfo.Description.Epoch,
					O3EVolumeSnapshotCreationState.NotInitialized,
					device);

				_metadataCachingService.OnVolumeSnapshotDeleted(
					loadInfo.Specification,
					loadInfo.Header,
					loadInfo.HeaderLight);
				// The directory may already be gone, so only an existing one is deleted.
				if (device.DirectoryExists(remoteFolder))
				{
					_logger.Debug(
						"Snapshot '{0}:{1}:{2}' has been marked for deletion and will be removed right now",
						loadInfo.Description.AgentId,
						loadInfo.Description.DriverVolumeId,
						snapshotDirectory.Name);
					try
					{
						snapshotDirectory.Delete();
					}
					catch (Exception ex)
					{
						_logger.ErrorException(ex, "Delete directory failed");
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Must come before the general catch, or cancellation would be logged and
				// swallowed.
				throw;
			}
			catch (Exception snapshotLoadFailedException)
			{
				/* Log exception and don't rethrow it */
				_logger.ErrorException(
					snapshotLoadFailedException,
					"Failed to load snapshot '{0}' due to unexpected error which could be a defect in managed code or/and in O3E system",
					snapshotDirectory.Name);
			}
		}

		/// <summary>
		/// Load details for volume specific snapshot from snapshot description
		/// </summary>
		/// <param name="info">Snapshot load info</param>
		/// <param name="snapshotDirectory">Snapshot directory</param>
		/// <returns>True if snapshot is successfully loaded, false otherwise</returns>
		[SuppressMessage(
			"Microsoft.Reliability",
			"CA2000:Dispose objects before losing scope",
			Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
		[SuppressMessage(
			"Microsoft.Maintainability",
			"CA1502:AvoidExcessiveComplexity",
			Justification = "Complexity is good")]
		private bool LoadSnapshotFromDescription(O3ESnapshotLoadInfo info, IO3EDirectory snapshotDirectory)
		{
			// Creation state decides the outcome: Recycling, NotInitialized and aborted or failed
			// replication throw to delete; ReplicationInProgress is skipped and left on disk;
			// Finished and ReplicationInterrupted are loaded; any other state is skipped with a
			// warning.
			var snapshotId = new SnapshotIdentifier(
				info.Description.AgentId,
				info.Description.DriverVolumeId,
				info.Description.Epoch);
			var snapshotIdString = snapshotId.ToString();
			if (info.Description.CreationState == O3EVolumeSnapshotCreationState.Recycling)
			{
				throw new SnapshotIsMarkedForDeletionException();
			}
			else if (info.Description.CreationState == O3EVolumeSnapshotCreationState.ReplicationInProgress)
			{
				_logger.Debug("Snapshot '{0}' is being replicated now, will skip it", snapshotIdString);
				return false;
			}
			else if (info.Description.CreationState == O3EVolumeSnapshotCreationState.ReplicationAbortedByStopCommand ||
				info.Description.CreationState == O3EVolumeSnapshotCreationState.ReplicationFailedUnexpectedly ||
				info.Description.CreationState == O3EVolumeSnapshotCreationState.ReplicationAbortedByError) /* Fall back path */
			{
				_logger.Debug(
					"Snapshot '{0}' has '{1}' state and will be deleted now",
					snapshotIdString,
					info.Description.CreationState);
				throw new SnapshotIsMarkedForDeletionException();
			}
			else if (info.Description.CreationState == O3EVolumeSnapshotCreationState.NotInitialized)
			{
				/* Fall back path */
				_logger.Warn(
					"Snapshot '{0}' does not have any creation state which is strange. It will be deleted",
					snapshotIdString);
				throw new SnapshotIsMarkedForDeletionException();
			}
			else if (info.Description.CreationState == O3EVolumeSnapshotCreationState.Finished ||
				info.Description.CreationState == O3EVolumeSnapshotCreationState.ReplicationInterrupted)
			{
				// Data file is "{id}-snapshot" when Finished and "{id}-snapshot-incomplete" when
				// ReplicationInterrupted; metadata is always "{id}-metadata".
				var incomplete = info.Description.CreationState == O3EVolumeSnapshotCreationState.Finished ? "snapshot" : "snapshot-incomplete";
				var dataFile = snapshotDirectory.FindFile(
					string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotIdString, incomplete),
					false,
					true);
				var metaFile = snapshotDirectory.FindFile(
					string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotIdString, "metadata"),
					false,
					true);

				// These file wrappers are not disposed here; the snapshot built from them keeps
				// them after this method returns.
				var o3eSnapshotDataFile = new O3ESnapshotDataFile(dataFile, _lowLevelConfiguration);
				var o3eDataFile = new O3EDataFile(metaFile, _lowLevelConfiguration);
				var snapshot = new O3EVolumeSnapshot(
					o3eSnapshotDataFile,
					o3eDataFile,
					_volumeSnapshotRegistry,
					snapshotId,
					info.Specification,
					info.HeaderLight,
					info.Header,
					readMetadataIfAbsent: true);
				// Handlers run on parallel worker threads. With no subscriber the snapshot is
				// built but not published, and the method still returns true.
				if (VolumeSnapshotLoaded != null)
				{
					var args = new VolumeSnapshotsLoaderEventArgs(
						snapshot,
						info.Description.AgentId,
						info.Description.DriverVolumeId,
						info.Description.Epoch,
						snapshotIdString);
					VolumeSnapshotLoaded(this, args);
				}

				return true;
			}
			else
			{
				_logger.Warn(
					"Snapshot '{0}' has '{1}' state which is unexpected. It will not be loaded",
					snapshotIdString,
					info.Description.CreationState);
				return false;
			}
		}
	}
}
