/*
 * Exposes a disk's description as recovery-point disk metadata and loads volume images from a DVM
 * repository. Loading visits the root subdirectories in parallel and skips any without "agent"
 * metadata. In each agent directory it visits the files in parallel, and for each file it walks
 * the versions in order. Each version first passes through any unfinished cell rollup transaction.
 * Uncommitted versions are queued for deletion on a background task after loading, and committed
 * versions become volume images. Those images are indexed by Id in a shared dictionary, added to
 * VolumeImages and counted in the progress reports.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Rollup;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints
{
	/// <summary>
	/// Disk metadata
	/// </summary>
	public class RecoveryPointDiskMetadata : IRecoveryPointDiskMetadata
    {
		private readonly IEnumerable<IVolumeMetadata> _volumes;
		private readonly Disk _disk;
		private readonly VolumePhysicalDisk _volumePhysicalDisk;
        /// <summary>
        /// Stays null when the constructor receives no VolumePhysicalDisk.
        /// </summary>
        private readonly IBitmap _metadataSectors;

        public RecoveryPointDiskMetadata(IEnumerable<IVolumeMetadata> volumes, Disk disk, VolumePhysicalDisk volumePhysicalDisk)
		{
			_volumes = volumes;
			_disk = disk;
			_volumePhysicalDisk = volumePhysicalDisk;

            if (_volumePhysicalDisk != null)
            {
                // One bit per sector: for example, a capacity of 1,048,576 bytes with 512 bytes
                // per sector gives a 2048-bit bitmap.
                _metadataSectors = new SparseBitmap(disk.Capacity/disk.BytesPerSector);
                foreach (var range in _volumePhysicalDisk.DiskMetadataSectors)
                {
                    // Each metadata range sets its sectors to true; overlapping ranges just set
                    // the same bits again.
                    _metadataSectors.SetRange(range.SectorOffset, range.SectorLength, true);
                }
            }
		}


		public string Name
		{
			get { return _disk.Name; }
		}

		public uint Number
		{
			get { return _disk.DiskNumber; }
		}

		public bool IsDynamic
		{
			get { return _disk.IsDynamic; }
		}

		public bool IsReadOnly
		{
			get { return _disk.IsReadOnly; }
		}

		public StorageBusType BusType
		{
			get { return _disk.BusType; }
		}

		public bool IsOnline
		{
			get { return _disk.IsOnline; }
		}

		public Guid Id
		{
			get { return _disk.Id; }
		}

		public uint Signature
		{
			// Reports a fixed zero rather than a value read from the disk.
			get { return 0; }
		}

		public ulong Capacity
		{
			get { return _disk.Capacity; }
		}

		public ulong BytesPerSector
		{
			get { return _disk.BytesPerSector; }
		}

		public uint SectorsPerTrack
		{
			get { return _disk.SectorsPerTrack; }
		}

		public uint TracksPerCylinder
		{
			get { return _disk.TracksPerCylinder; }
		}

		public PartitionStyle PartitionStyle
		{
			get { return _disk.PartitionStyle; }
		}

		/// <summary>
		/// Null when no VolumePhysicalDisk was supplied, so callers must handle a missing bitmap.
		/// </summary>
		public IBitmap MetadataSectors
		{
			get { return _metadataSectors; }
		}

		public ICollection<IVolumeMetadata> GetVolumes()
		{
			// Keeps only volumes whose name appears in the disk's VolumeNames, returned as a new
			// list on each call; duplicate entries in the source sequence are each kept.
			return new List<IVolumeMetadata>(_volumes.Where(v => _disk.VolumeNames.Contains(v.Name)));
		}

		public IEnumerable<IDiskArea> DiskAreas
        {
            // Always an empty sequence.
            get { yield break; }
        }

		public VolumePhysicalDisk PhysicalDiskInfo
		{
			get { return _volumePhysicalDisk; }
		}

	}

	/// <summary>
	/// Responsible for loading recovery points from DVM repository.
	/// </summary>
	public sealed class DvmRecoveryPointLoader : RecoveryPointsLoaderBase
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IDvmRepository _repository;
		private readonly IVolumeImageFactory _volumeImageFactory;

		/// <summary>
		/// Set once per load and used as the progress total and to size the dictionary.
		/// </summary>
		private int _snapshotsToLoad;
		/// <summary>
		/// Updated with Interlocked because files are processed on several threads at once.
		/// </summary>
		private long _snapshotsLoadedSoFar;
		/// <summary>
		/// Keyed by volume image Id; a new dictionary is created on every call to
		/// LoadRepositoryVolumeImages.
		/// </summary>
		private ConcurrentDictionary<string, VolumeImage> _volumeImagesDictionary;
		/// <summary>
		/// Filled from parallel loops and read later by the background deletion task.
		/// </summary>
		private readonly ConcurrentBag<IFileVersionInternal> _uncommittedVersions = new ConcurrentBag<IFileVersionInternal>();

		/// <summary>
		/// Initializes a new instance of the <see cref="DvmRecoveryPointLoader"/> class.
		/// </summary>
		/// <param name="recoveryPointsStorage">The recovery points storage.</param>
		/// <param name="repository">The repository from which to load recovery points.</param>
		/// <param name="recoveryPointsFactory">The recovery points factory.</param>
		/// <param name="volumeImageFactory">The volume image factory.</param>
		public DvmRecoveryPointLoader(IRecoveryPointsStorage recoveryPointsStorage, IDvmRepository repository, IRecoveryPointsFactory recoveryPointsFactory, IVolumeImageFactory volumeImageFactory) : base(recoveryPointsStorage, repository, recoveryPointsFactory)
		{
			_repository = repository;
			_volumeImageFactory = volumeImageFactory;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cache updating shouldn't affect repository mount")]
		protected override void LoadRepositoryVolumeImages(CancellationToken cancellationToken, ProgressCallback progressCallback)
		{
			// Must run before the dictionary is created and before any progress report, because
			// both depend on this count.
			_snapshotsToLoad = GetSnapshotsNumberToLoad();

			int maxDegreeOfParallelism = Environment.ProcessorCount * 2;
			// Initial capacity is the count plus a fifth: 100 versions give 120, with the
			// concurrency level matching the loop parallelism.
			_volumeImagesDictionary = new ConcurrentDictionary<string, VolumeImage>(maxDegreeOfParallelism, _snapshotsToLoad + _snapshotsToLoad/5 );

			var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

			// Each directory runs LoadAgentVolumes, which starts its own parallel loop over files,
			// so the two loops nest.
			Parallel.ForEach(_repository.FileSystem.GetRootDirectory().Subdirectories, parallelOptions, directory =>
			{
				using (NDC.PushNameValuePair("Repository", _repository.Specification.Name))
				{
					LoadAgentVolumes(directory, cancellationToken, progressCallback);
				}
			});

			// Runs only after Parallel.ForEach has returned, so every uncommitted version is
			// already queued; the deletion itself runs asynchronously and is not awaited here.
			StartDeleteUncommittedFileVersions();
		}

		/// <summary>
		/// Will be called after base class have finished processing it's files and directories
		/// </summary>
		/// <param name="whatExactlyFinished"></param>
		protected override void ReportAndResetPerformanceCounters(string whatExactlyFinished)
		{
		}

		private int GetSnapshotsNumberToLoad()
		{
			// Counts every version of every file in agent directories, committed or not, by
			// reading the same "agent" metadata that LoadAgentVolumes checks.
			return _repository.FileSystem.GetRootDirectory().Subdirectories.Where(subDir => ((ICustomMetadataReader)subDir).ReadCustomMetadata<AgentAssociation>("agent") != null).SelectMany(directory => directory.Files).SelectMany(file => file.Versions).Count();
		}

		private void LoadAgentVolumes(IDirectory directory, CancellationToken cancellationToken, ProgressCallback progressCallback)
		{
			using (NDC.PushNameValuePair("Directory", directory.Name))
			{
				// Directories without "agent" metadata are skipped entirely.
				var agentAssociation = ((ICustomMetadataReader)directory).ReadCustomMetadata<AgentAssociation>("agent");
				if (agentAssociation != null)
				{
					int maxDegreeOfParallelism = Environment.ProcessorCount * 2;
					var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

					// A "cellRollupTransaction" entry left in the directory marks a rollup that
					// did not finish; every version is passed through it below.
					var rollupTransaction = ((ICustomMetadataReader) directory).ReadCustomMetadata<CellRollupTransaction>("cellRollupTransaction");
					if (rollupTransaction != null)
					{
						_logger.Warn("Found not completed cell rollup transaction for the Agent {0} with ID {1}. It will be finished now", agentAssociation.AgentDisplayName, agentAssociation.AgentId);
					}

					// The transaction metadata is cleared by writing null only after this loop
					// completes; if a file throws or cancellation is requested, the exception
					// leaves the loop and the entry stays for the next load.
					Parallel.ForEach(directory.Files, parallelOptions, file =>
					{
						using (NDC.PushNameValuePair("Agent", agentAssociation.AgentDisplayName))
						{
							LoadAgentVolumeImages(agentAssociation, file, rollupTransaction, cancellationToken, progressCallback);
						}
					});

					((ICustomMetadataWriter)directory).WriteCustomMetadata<CellRollupTransaction>("cellRollupTransaction",null);
				}
			}
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "fileVersion will be disposed later")]
		private void LoadAgentVolumeImages(AgentAssociation agentAssociation, IFile file, CellRollupTransaction rollupTransaction, CancellationToken cancellationToken, ProgressCallback progressCallback)
		{
			using (NDC.PushNameValuePair("File", file.Name))
			{
				foreach (var fileVersion in file.Versions)
				{
					// Canceling?
					cancellationToken.ThrowIfCancellationRequested();

					// Runs before the Committed check, so a version committed by the repair gets
					// loaded and one uncommitted by it is queued for deletion.
					ContinueRollupTransaction(rollupTransaction, fileVersion);
					var fileVersionInternal = (IFileVersionInternal) fileVersion;
					if (!fileVersionInternal.Specification.Committed)
					{
						// Uncommitted versions are never turned into images; they only wait for
						// the cleanup task.
						_uncommittedVersions.Add(fileVersionInternal);
						continue;
					}

					// Try to load the volume image
					IVolumeImage volumeImage = LoadAgentVolumeImage(agentAssociation, fileVersion);


					if (volumeImage != null)
					{
						// Counts one for the image plus one more when its snapshot has a writable
						// part.
						long snapshotsLoadedSoFarByIteration = 1;
						var snapshot = ((IVolumeImageInternal) volumeImage).VolumeSnapshot;
						if (snapshot.HasWritable)
						{
							snapshotsLoadedSoFarByIteration++;
						}

						// After Interlocked.Add, the field is read again for the callback, so with
						// several threads the reported values may arrive out of order.
						Interlocked.Add(ref _snapshotsLoadedSoFar, snapshotsLoadedSoFarByIteration);

						if (progressCallback != null)
						{
							// Can be invoked concurrently from several worker threads.
							progressCallback((ulong) _snapshotsLoadedSoFar, (ulong) _snapshotsToLoad);
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing without a transaction. Once dependencies were updated, it rolls the
		/// transaction forward by fixing commit flags. Otherwise it rolls back by restoring the
		/// version's original parent and children.
		/// </summary>
		private static void ContinueRollupTransaction(CellRollupTransaction rollupTransaction, IFileVersion version)
		{
			if (rollupTransaction == null)
			{
				return;
			}
			var fileVersionInternal = (IFileVersionInternal)version;
			if (rollupTransaction.AreFileVersionDependenciesWereUpdated)
			{
				// Dependencies were updated, need to make adjustments to ensure the successfull rollup completion
				if (rollupTransaction.FileVersionNumbersToCommit.Contains(version.Number) && !fileVersionInternal.Specification.Committed)
				{
					_logger.Warn("File version '{0}' of file '{1}' was not committed correctly during rollup. It will be committed now", fileVersionInternal.Number, fileVersionInternal.File.Name);
					fileVersionInternal.MarkCommitted();
				}
				else if (rollupTransaction.FileVersionNumbersToDelete.Contains(version.Number) && fileVersionInternal.Specification.Committed)
				{
					_logger.Warn("File version '{0}' of file '{1}' was not deleted correctly during rollup. It will be deleted now", fileVersionInternal.Number, fileVersionInternal.File.Name);
					// Marking it uncommitted makes the caller queue it for deletion.
					fileVersionInternal.MarkUncommitted();
				}
			}
			else
			{
				// Dependencies were not updated yet, rollback all the changes
				var dependency = rollupTransaction.OriginalFileVersionDependencies.FirstOrDefault(x => x.FileVersionNumber == fileVersionInternal.Number);
				if (dependency != null)
				{
					_logger.Warn("File version '{0}' of file '{1}' was not updated correctly during rollup. It's specification will be restored now", fileVersionInternal.Number, fileVersionInternal.File.Name);
					fileVersionInternal.Specification.ParentNumber = dependency.ParentNumber;
					// Children are cleared before the saved numbers are added, so the result
					// matches the saved record exactly.
					fileVersionInternal.Specification.ChildVersionNumbers.Clear();
					foreach (var childVersionNumber in dependency.ChildVersionNumbers)
					{
						fileVersionInternal.Specification.ChildVersionNumbers.Add(childVersionNumber);
						
					}
					fileVersionInternal.RefreshMetadataModificationDate();
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Unfortunately low-level methods don't have apropriate exceptions-handling. Don't want to refactor it all.")]
		private void StartDeleteUncommittedFileVersions()
		{
			// Runs on a thread-pool task that nothing waits for.
			Task.Factory.StartNew(() =>
			{
				if (_uncommittedVersions.Any())
				{
					_logger.Warn("There are '{0}' uncommitted (not correctly constructed) file versions witch will be deleted.", _uncommittedVersions.Count);
				}

				foreach (var version in _uncommittedVersions)
				{
					// Repository might be trying to unmount
					if (_repository.Status != RepositoryStatus.Mounted)
					{
						_logger.Warn("Repository is not mounted. Skipping the cleanup.");
						return;
					}

					// Child versions only produce a trace message; the deletion still goes ahead.
					if (version.Specification.ChildVersionNumbers.Any())
					{
						_logger.Trace("File version '{0}' has child versions. The following file versions may appear orphaned: '{1}'",version.Number, string.Join(", ",version.Specification.ChildVersionNumbers));
					}

					// A failed deletion is logged and the loop moves on to the next version.
					try
					{
						// NOTE: we do not need cancelation here
						version.Delete(CancellationToken.None, false);
					}
					catch (Exception ex)
					{
						_logger.ErrorException(ex, "Failed to delete file version '{0}'. A retry will be made during the next repository clean up operation");
					}
				}
			});
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional; don't want an error loading a single volume image preventing loading the rest")]
		private IVolumeImage LoadAgentVolumeImage(AgentAssociation agentAssociation, IFileVersion version)
		{
			// Get the volume info and use it to create a VolumeImage object
			using (NDC.PushNameValuePair("Version", version.Number))
			{
				try
				{
					FileVersion implementationFileVersion = null;
					VolumeImageHeader volumeImageHeader;

					// Try fast path first
					try
					{
						// If this cast fails, implementationFileVersion stays null and the handler
						// below rethrows.
						implementationFileVersion = (FileVersion)version;
						// An InvalidCastException here, after the cast succeeded, is treated as a
						// header in an older format.
						volumeImageHeader = ((ICustomMetadataReader) version).ReadCustomMetadata<VolumeImageHeader>("header");
					}
					catch (InvalidCastException ex)
					{
						_logger.DebugException(ex, "Failed to load file version.");

						if (implementationFileVersion == null)
						{
							throw; //Unexpected! not a FileVersion implementation
						}

						// Fileversion exception -> volume image upgrade
						volumeImageHeader = implementationFileVersion.ReadFixedCustomMetadata<VolumeImageHeader>("header");
						if (volumeImageHeader != null && volumeImageHeader.Metadata != null && volumeImageHeader.Metadata.ClusterMetadata != null && volumeImageHeader.Metadata.ClusterMetadata.ClusterInfo != null)
						{
							volumeImageHeader.Metadata.ClusterMetadata.ClusterInfo.Disks.Clear();
						}

						((ICustomMetadataWriter)version).WriteCustomMetadata("header", volumeImageHeader);
						volumeImageHeader = ((ICustomMetadataReader)version).ReadCustomMetadata<VolumeImageHeader>("header");
					}

					// A null header skips image creation, and the method returns null.
					if (volumeImageHeader != null)
					{
						
						// Create the implementation-specific volume snapshot
						var snapshot = new DvmBasedVolumeSnapshot(implementationFileVersion, null);
						var volumeImageHeaderHolder = snapshot.CreateVolumeImageHeaderHolder();

						// Create volume image
						VolumeImage volumeImage = (VolumeImage)_volumeImageFactory.Create(_repository, agentAssociation, snapshot, volumeImageHeaderHolder.ReadVolumeImageHeaderLight());
						
						VolumeImage imageInDictionary;
						// A duplicate Id is only logged; TryAdd keeps the first image in the
						// dictionary, but the new one is still added to VolumeImages and returned.
						if(_volumeImagesDictionary.TryGetValue(volumeImage.Id, out imageInDictionary))
						{
							_logger.Error("Repository contains a volume image {0} which is {1} and which is a duplicate of volume image {2}", 
								imageInDictionary.NameForLog, imageInDictionary.IsDeleted?"deleted":"not deleted", volumeImage.NameForLog);
						}

						_volumeImagesDictionary.TryAdd(volumeImage.Id, volumeImage);
						VolumeImages.Add(volumeImage);

						return volumeImage;
					}
				}
				catch (Exception ex)
				{
					// Any failure for one version is logged; the caller gets null, so no progress
					// is counted for it.
					_logger.ErrorException(ex, "Error creating volume image from file version");
				}
			}

			// Suppress exceptions on the basis that we want to still load the other valid volume images
			return null;
		}
	}
}
