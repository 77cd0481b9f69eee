/*
 * Reads and writes sectors of one vSphere virtual disk through a VDDK connection, and describes
 * the volumes on that disk as ESX volume metadata. The disk and its connection are opened lazily
 * by the VirtualDisk property the first time they are used. Read and Write run through
 * DoWithRetry, which on a retriable failure closes both and lets the next attempt reopen them,
 * waiting longer after each failed attempt. ReadLogicalVolumes parses partitions through a
 * DiskContentStream over this object, so parsing uses the same retried sector reads. Dispose, or
 * the finalizer, closes the disk and then the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DiscUtils;
using DiscUtils.LogicalDiskManager;
using DiscUtils.Partitions;
using DiscUtils.Raw;
using DiscUtils.Streams;
using Replay.Common.Constants.Storage;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.DiscUtilsExtensions;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;
using DynamicDiskManager = Replay.Common.Implementation.Virtualization.DiscUtilsExtensions.DynamicDiskManager;
using Disk = DiscUtils.Raw.Disk;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's Ok")]
	public partial class EsxVirtualDiskReaderWriter : IEsxVirtualDiskReaderWriter
	{
		/// <summary>
		/// Initializes a new instance of the 
		/// <see cref="EsxVirtualDiskReaderWriter"/> class.
		/// </summary>
		/// <param name="vmdkVirtualDiskFactory">VMDK virtual disk factory.</param>
		/// <param name="vsphereService">Vsphere service.</param>
		/// <param name="virtualDisk">Virtual disk metadata object.</param>
		/// <param name="esxVirtualMachineClient">ESX virtual machine client.</param>
		/// <param name="isReadOnly">True if disk is read-only, false otherwise.</param>
		/// <param name="preferredTransport">The preferred transport.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		[SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "This should be")]
		public EsxVirtualDiskReaderWriter(
			IVmdkVirtualDiskFactory vmdkVirtualDiskFactory,
			IVSphereService vsphereService,
			VimApi.VirtualDisk virtualDisk,
			IEsxVirtualMachineClient esxVirtualMachineClient,
			bool isReadOnly,
			string preferredTransport,
			CancellationToken cancellationToken)
			: this(vmdkVirtualDiskFactory, vsphereService, virtualDisk, esxVirtualMachineClient.VddkApi, esxVirtualMachineClient, isReadOnly, preferredTransport, cancellationToken)
		{
		}

		/// <summary>
		/// Initializes a new instance of the 
		/// <see cref="EsxVirtualDiskReaderWriter"/> class.
		/// </summary>
		/// <param name="vmdkVirtualDiskFactory">VMDK virtual disk factory.</param>
		/// <param name="vsphereService">Vsphere service.</param>
		/// <param name="virtualDisk">Virtual disk metadata object.</param>
		/// <param name="vddkApi">VDDK API.</param>
		/// <param name="esxVirtualMachineClient">ESX virtual machine client.</param>
		/// <param name="isReadOnly">True if disk is read-only, false otherwise.</param>
		/// <param name="preferredTransport">The preferred transport.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		[SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "This should be")]
		public EsxVirtualDiskReaderWriter(
			IVmdkVirtualDiskFactory vmdkVirtualDiskFactory,
			IVSphereService vsphereService,
			VimApi.VirtualDisk virtualDisk,
			IVddkApi vddkApi,
			IEsxVirtualMachineClient esxVirtualMachineClient,
			bool isReadOnly,
			string preferredTransport,
			CancellationToken cancellationToken)
		{
			// The vddkApi argument overrides whatever API the machine client carries; the shorter
			// constructor just passes esxVirtualMachineClient.VddkApi here. Nothing is opened yet:
			// the disk and connection stay null until the VirtualDisk property is first read.
			_vddkapi = vddkApi;
			_virtualDiskLock = new object();
			_vmdkVirtualDiskFactory = vmdkVirtualDiskFactory;
			_vsphereService = vsphereService;
			_vimVirtualDisk = virtualDisk;
			_esxVirtualMachineClient = esxVirtualMachineClient;
			_isReadOnly = isReadOnly;
			// MaxRetries is read from the vSphere configuration only when DoWithRetry first needs
			// it, and that value is then kept for the life of this object.
			_maxRetries = new Lazy<int>(() => _vsphereService.ReadConfiguration().MaxRetries);
			_cancellationToken = cancellationToken;

			// A null or blank preference leaves _preferredTransport null. Later code treats null
			// as "no preference": DirectSanPreferred is then true and CheckTransport accepts any
			// mode. Lower-casing lets FormatErrorCannotOpenVirtualDisk match "san" and "hotadd"
			// with a case-sensitive Contains.
			if (!string.IsNullOrWhiteSpace(preferredTransport))
			{
				_preferredTransport = preferredTransport.ToLowerInvariant();
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="EsxVirtualDiskReaderWriter" /> class.
		/// </summary>
		/// <filterpriority>2</filterpriority>
		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Exception should be trapped")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw in finalizer because of connection issues")]
		~EsxVirtualDiskReaderWriter()
		{
			// Dispose(false) still closes the VDDK disk and connection from the finalizer thread.
			// Any exception is logged and swallowed so the finalizer never throws.
			try
			{
				Dispose(false);
			}
			catch (Exception e)
			{
				// Suppress any exceptions anyway.
				if (_logger != null)
				{
					_logger.ErrorException(e, "Finalizer threw unexpected exception");
				}
			}
		}

		/// <summary>
		/// Gets the volume that represents the entire disk.
		/// </summary>
		public VolumeName DiskAsVolumeName
		{
			get
			{
				// Builds a fresh name on each read; the result depends on the disk id, unit number
				// and label, not on any volume.
				return GetDiskAsVolumeName();
			}
		}

		/// <summary>
		/// Gets VMDK virtual disk.
		/// </summary>
		private IVmdkVirtualDisk VirtualDisk
		{
			get
			{
				// Double-checked locking: the unlocked check keeps the common path lock-free, and
				// the second check inside the lock makes sure only one thread calls OpenVddkDisk.
				// Either field being null triggers a full reopen, because EnsureVddkDiskClosed
				// clears both.
				if (_vmdkVirtualDisk == null
					|| _connection == null)
				{
					lock (_virtualDiskLock)
					{
						if (_vmdkVirtualDisk == null
							|| _connection == null)
						{
							OpenVddkDisk();
						}
					}
				}

				return _vmdkVirtualDisk;
			}
		}

		private IEsxVirtualMachine EsxVirtualMachine
		{
			get
			{
				// Fetched once from the client and cached without a lock. Two threads racing here
				// may each fetch the machine, and the last assignment wins.
				if (_esxVirtualMachine == null)
				{
					_esxVirtualMachine = _esxVirtualMachineClient.GetVirtualMachine(false);
				}

				return _esxVirtualMachine;
			}
		}

		private bool DirectSanPreferred
		{
			get
			{
				// An empty preference counts as SAN-preferred, so a writable disk first tries
				// direct SAN. Any preference containing "san", such as "san:nbd", does the same.
				return
					string.IsNullOrWhiteSpace(_preferredTransport)
					|| _preferredTransport.ToUpperInvariant().Contains("SAN");
			}
		}

		/// <summary>
		/// Reads the specified number of sectors at the given location, copying them to the buffer.
		/// </summary>
		/// <param name="sectorOffset">Position of first sector to read.</param>
		/// <param name="sectorsToRead">The number of sectors to read.</param>
		/// <param name="buffer">Buffer to write sectors read from disk to. The buffer must be large
		/// enough for the sector count.</param>
		public void Read(ulong sectorOffset, ulong sectorsToRead, IBuffer<byte> buffer)
		{
			// VirtualDisk is read inside the lambda, so an attempt after a retry reopens the disk.
			// The receiver is evaluated before the _currentTarget argument, so a reopen sets the
			// target first and the call sees its current value.
			DoWithRetry(() =>
			VirtualDisk.Read(_currentTarget, sectorOffset, sectorsToRead, VirtualDisk.SectorSize, buffer));
		}

		/// <summary>
		/// Writes a number of sectors at a given location, reading them from a buffer.
		/// </summary>
		/// <param name="sectorOffset">First sectors of the disk to be written.</param>
		/// <param name="sectorLength">The number of sectors to write.</param>
		/// <param name="buffer">Buffer containing the sector data to write to disk.
		/// To write to an unused sector, it is only necessary to have in the buffer the sectors from
		/// the start of the buffer to the one actually being written.</param>
		public void Write(ulong sectorOffset, ulong sectorLength, IBuffer<byte> buffer)
		{
			// Uses the same retry and reopen path as Read. Which target gets written (Base or
			// Target) depends on how OpenVddkDisk last opened the disk.
			DoWithRetry(() =>
			VirtualDisk.Write(_currentTarget, sectorOffset, sectorLength, VirtualDisk.SectorSize, buffer));
		}

		/// <summary>
		/// Gets disk metadata sectors.
		/// </summary>
		/// <returns>List of metadata sectors.</returns>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "OK")]
		public IEnumerable<StreamExtent> GetDiskMetadataSectors()
		{
			try
			{
				// The stream wraps this object, so VolumeManager's sector reads go through Read
				// and its retries. Errors are logged and re-thrown, unlike ReadLogicalVolumes,
				// which returns null.
				using (var contentStream = new DiskContentStream(this, _vimVirtualDisk.capacityInKB))
				{
					var manager = new VolumeManager(contentStream);
					return manager.GetMetadataSectors();
				}
			}
			catch (Exception e)
			{
				_logger.WarnException(e, "Unable to read Metadata sectors");
				throw;
			}
		}

		/// <summary>
		/// Reads logical volumes metadata from the disk.
		/// </summary>
		/// <returns>Logical volumes metadata.</returns>
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's Ok")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's should be")]
		public EsxVolumeMetadataCollection ReadLogicalVolumes()
		{
			try
			{
				using (var contentStream = new DiskContentStream(this, _vimVirtualDisk.capacityInKB))
				{
					// Ownership.None makes sure that disposing the Disk does not close
					// contentStream, which the using block already owns.
					var disk = new Disk(contentStream, Ownership.None);
					var manager = new VolumeManager(disk);

					LogicalVolumeInfo[] logicalVolumes;
					try
					{
						// If partitions cannot be parsed at all, the whole disk becomes one volume
						// with no partition data and volume number 0.
						logicalVolumes = manager.GetLogicalVolumes();
					}
					catch (Exception)
					{
						// If the filesystem is unsupported, treat the whole disk as the only volume.
						var volumeMetadata = GetVolumeMetadata(null, null, 0);
						return new EsxVolumeMetadataCollection { volumeMetadata };
					}

					var result = new EsxVolumeMetadataCollection();

					// Dynamic disks are mapped from the dynamic-disk extents, matched to each
					// logical volume by volume identity. Basic disks get a single extent built
					// from each volume's partition.
					var isDynamic = DynamicDiskManager.IsDynamicDisk(disk);
					if (isDynamic)
					{
						var diskExtents = DynamicDiskManager.GetDiskExtents(disk);

						var dynamicVolumes = logicalVolumes
							.Where(vol => diskExtents.Any(x => x.VolumeIdentity == vol.Identity))
							.ToList();

						var physicalVolumes = manager.GetPhysicalVolumes();

						// Falls back to one whole-disk volume flagged IsDynamic when no logical
						// volume matches an extent, the physical volume list is null, or any
						// matched volume is not Healthy.
						if (dynamicVolumes.Count == 0
							|| physicalVolumes == null
							|| dynamicVolumes.Any(x => x.Status != LogicalVolumeStatus.Healthy))
						{
							var volumeMetadata = GetVolumeMetadata(null, null, 0);
							volumeMetadata.IsDynamic = true;
							result.TryAdd(volumeMetadata);
						}
						else
						{
							// Every dynamic volume is described against the last physical volume.
							// Its partition style and system or boot flags therefore come from
							// that partition, not from the volume's own.
							var lastPhysicalVolume = physicalVolumes.LastOrDefault();
							foreach (var volume in dynamicVolumes)
							{
								var extent = diskExtents.Where(x => x.VolumeIdentity == volume.Identity);
								// The number is result.Count + 1 taken before the add, so hidden
								// volumes use no number. For example, a reserved volume followed
								// by a data volume gives the data volume number 1 and VolumeIndex
								// 0.
								var metadata = GetVolumeMetadata(volume, lastPhysicalVolume, result.Count + 1, extent);

								if (IsVolumeVisible(metadata))
								{
									metadata.IsDynamic = true;
									result.TryAdd(metadata);
								}
							}
						}
					}
					else if (logicalVolumes.Length == 0)
					{
						var volumeMetadata = GetVolumeMetadata(null, null, 0);
						result.TryAdd(volumeMetadata);
					}
					else if (ProtectAsDisk(logicalVolumes))
					{
						// The whole disk is protected as one volume, and it is marked system if
						// any of its volumes would be marked system when described separately.
						var volumeMetadata = GetVolumeMetadata(null, null, 0);
						volumeMetadata.IsSystem =
							logicalVolumes.Any(x => GetVolumeMetadata(x, x.PhysicalVolume, 0).IsSystem);
						
						result.TryAdd(volumeMetadata);
					}
					else
					{
						foreach (var logicalVolume in logicalVolumes)
						{
							// For example, a partition starting at sector 2048 with 1024 sectors
							// gives the extent 2048..3071 once GetVolumeMetadata subtracts one
							// from offset plus size.
							var extent = new List<DynamicVolumeExtent>
							{
								new DynamicVolumeExtent
								{
									DiskOffsetLba = logicalVolume.PhysicalStartSector,
									SizeLba = logicalVolume.PhysicalVolume.Partition.SectorCount
								}
							};
							var metadata = GetVolumeMetadata(logicalVolume, logicalVolume.PhysicalVolume, result.Count + 1, extent);
							if (IsVolumeVisible(metadata))
							{
								result.TryAdd(metadata);
							}
						}
					}

					return result;
				}
			}
			catch (Exception e)
			{
				// Any failure outside the inner GetLogicalVolumes catch is logged and turned into
				// a null result, not an exception.
				_logger.WarnException(e, "Unable to read logical volumes");
				return null;
			}
		}

		/// <summary>
		/// Disposes the object.
		/// </summary>
		/// <filterpriority>2</filterpriority>
		public void Dispose()
		{
			Dispose(true);
			// The finalizer is suppressed only after the disk and connection are closed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes of the object.
		/// </summary>
		/// <param name="disposing">True if called from Dispose, false if called from Finalize</param>
		protected virtual void Dispose(bool disposing)
		{
			// _disposed makes repeat calls do nothing. The flag is set before closing, so if
			// closing throws, a later Dispose does not try again.
			if (!_disposed)
			{
				_disposed = true;

				EnsureVddkDiskClosed();
			}
		}

		/// <summary>
		/// Gets logger for the class.
		/// </summary>
		private static readonly ILogger _logger
			= LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IVmdkVirtualDiskFactory _vmdkVirtualDiskFactory;
		private readonly IVSphereService _vsphereService;

		/// <summary>
		/// Read lazily and cached; see the constructor.
		/// </summary>
		private readonly Lazy<int> _maxRetries;

		private readonly IEsxVirtualMachineClient _esxVirtualMachineClient;
		private readonly VimApi.VirtualDisk _vimVirtualDisk;
		private readonly string _preferredTransport;
		/// <summary>
		/// Guards the pair _vmdkVirtualDisk and _connection during opening and closing.
		/// </summary>
		private readonly object _virtualDiskLock;
		private readonly IVddkApi _vddkapi;
		private readonly CancellationToken _cancellationToken;

		/// <summary>
		/// Set together with _vmdkVirtualDisk by OpenVddkDisk, and cleared together by
		/// EnsureVddkDiskClosed.
		/// </summary>
		private IVddkConnection _connection;
		private IVmdkVirtualDisk _vmdkVirtualDisk;
		private IEsxVirtualMachine _esxVirtualMachine;

		/// <summary>
		/// Holds the mode the library reported for the last open. CheckTransport compares it with
		/// the preferred list.
		/// </summary>
		private string _actualTransport;
		/// <summary>
		/// Set by OpenVddkDisk before connecting: Base for a direct SAN write, Target otherwise.
		/// Every read, write and BeginBatch call passes it.
		/// </summary>
		private VirtualDiskTarget _currentTarget;
		private bool _disposed;
		private bool _isReadOnly;

		private bool IsAnyUserSnapshot()
		{
			// The agent's own snapshot is named with the cached agent id. Any snapshot with
			// another name counts as a user snapshot, so with no snapshots at all the result is
			// false.
			var agentSnapshotName = EsxVirtualMachine.GetCachedAgentId().ToString();
			return EsxVirtualMachine.GetSnapshotNames().Any(snapshot => snapshot != agentSnapshotName);
		}

		private void OpenVddkDiskForWrite(string basePath, string snapshotPath, string snapshotMor)
		{
			// Fallback opens the snapshot Target with default flags and the user's preferred
			// transport, and passes a null snapshot reference to ConnectEx.
			if (!TryOpenVddkDiskForWriteDirectSan(basePath, snapshotPath, snapshotMor))
			{
				OpenVddkDisk(basePath, snapshotPath, null, VirtualDiskTarget.Target, default(OpenFlags), _preferredTransport);
			}
		}

		private bool TryOpenVddkDiskForWriteDirectSan(string basePath, string snapshotPath, string snapshotMor)
		{
			// SAN is skipped when the preference does not include it, or when the machine has user
			// snapshots, because SAN writing only reaches the base disk.
			if (!DirectSanPreferred)
				return false;

			if (IsAnyUserSnapshot())
			{
				_logger.Warn("Cannot use SAN transport for writing because there are one or more " +
					"user snapshots for the virtual machine '{0}'. SAN transport library was revised to explicitly " +
					"disable writing to a disk that is not the base disk in a snapshot hierarchy",
					EsxVirtualMachine.Name);
				return false;
			}

			try
			{
				_logger.Info("Trying establish SAN transport for writing the disk '{0}'", basePath);
				// Writes go straight to the Base target of the chain. The connection is still made
				// with the agent snapshot's reference.
				OpenVddkDisk(basePath, snapshotPath, snapshotMor, VirtualDiskTarget.Base,
					default(OpenFlags), "san");

				return true;
			}
			catch (Exception e)
			{
				// Always re-throw unexpected exceptions
				if (!IsRetriable(e))
					throw;

				// Closing clears both fields before the fallback open, so the fallback starts a
				// new connection.
				EnsureVddkDiskClosed();

				_logger.WarnException(e,
					"Error while open vmdk snapshot '{0}' of the disk '{1}' with direct san transport.", snapshotPath,
					basePath);

				return false;
			}
		}

		private void OpenVddkDisk(string basePath, string snapshotPath, string snapshotMor,
			VirtualDiskTarget target, OpenFlags openFlags, string preferredTransport)
		{
			// _currentTarget is set first so that BeginBatch, and any read or write after the
			// open, use this target.
			_currentTarget = target;
			var parameters = _esxVirtualMachineClient.CreateConnectionParameters();
			
			_logger.Debug("Opening disk '{0}' in {1} mode for the target '{2}'. Path to base '{3}'. Path to snapshot '{4}'",
				_vimVirtualDisk.deviceInfo.label,
				_isReadOnly ? "read-only" : "read-write",
				_currentTarget,
				basePath,
				snapshotPath);

			// The connection is read-only for read-only disks. For example, a preference of
			// "san:hotadd" is passed as is, and the library chooses among those modes.
			_connection = _vddkapi.ConnectEx(parameters, _isReadOnly, snapshotMor, preferredTransport);

			_vmdkVirtualDisk = _vmdkVirtualDiskFactory.OpenExisting(_connection, basePath, snapshotPath, openFlags);
			// BeginBatch runs once per open and on the same target. A disk that is closed and
			// reopened by a retry starts a new batch.
			_vmdkVirtualDisk.BeginBatch(_currentTarget);

			// If CheckTransport throws, the disk and connection stay assigned. Callers close them:
			// the SAN path through EnsureVddkDiskClosed, and DoWithRetry through
			// TryEnsureVddkDiskClosed.
			CheckTransport(preferredTransport);
		}

		private string FormatErrorCannotOpenVirtualDisk()
		{
			// Without a preference the message names only the disk label. Otherwise it also lists
			// the preferred modes and adds advice for each of san and hotadd that appears, one
			// line each.
			if (string.IsNullOrWhiteSpace(_preferredTransport))
			{
				return SafeFormatter.Format(
					VSphereLocalization.Culture,
					VSphereLocalization.ErrorCannotOpenVirtualDisk,
					_vimVirtualDisk.deviceInfo.label);
			}

			var stringBuilder = new System.Text.StringBuilder();

			stringBuilder.AppendLine(
				SafeFormatter.Format(
					VSphereLocalization.Culture,
					VSphereLocalization.ErrorCannotOpenVirtualDiskWithPreferredModes,
					_vimVirtualDisk.deviceInfo.label,
					_preferredTransport));

			if (_preferredTransport.Contains("san"))
			{
				stringBuilder.AppendLine(
					SafeFormatter.Format(
						VSphereLocalization.Culture,
						VSphereLocalization.ErrorSanTransportModeUsage));
			}

			if (_preferredTransport.Contains("hotadd"))
			{
				stringBuilder.AppendLine(
					SafeFormatter.Format(
						VSphereLocalization.Culture,
						VSphereLocalization.ErrorHotaddTransportModeUsage));
			}

			return stringBuilder.ToString();
		}

		private void TryEnsureVddkDiskClosed()
		{
			try
			{
				// Used between retries. Retriable errors are only logged, so the retry loop goes
				// on. Any other error stops the loop by being re-thrown.
				EnsureVddkDiskClosed();
			}
			catch (Exception e)
			{
				_logger.ErrorException(e, "Failed to close VDDK disk.");

				if (!IsRetriable(e))
				{
					_logger.Error(
						"Unexpected exception during closing VDDK disk re-throwing ...");
					throw;
				}
			}
		}

		private void DoWithRetry(Action action)
		{
			var number = 0;

			// For example, with MaxRetries 3: attempt 1 fails, the disk is closed and the loop
			// waits 2000 ms; attempt 2 fails and waits 4000 ms; attempt 3 fails and its exception
			// is re-thrown.
			while (number < _maxRetries.Value)
			{
				try
				{
					number++;
					action();

					return;
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Failed execute VDDK request.");
					// A non-retriable error closes the disk and is re-thrown at once, so no
					// further attempt is made.
					if (!IsRetriable(e))
					{
						_logger.Error("Unable to retry VDDK request. Unexpected exception.");
						EnsureVddkDiskClosed();
						throw;
					}

					// A permission change is re-thrown at once, and the cached ESX server entry is
					// removed so a later connection fetches it again. The disk is not closed here.
					var vddkApiException = e.GetBaseException() as VddkApiException;
					if (vddkApiException != null
						&& vddkApiException.Error == VixError.VIX_E_USER_PERMISSION_CHANGED)
					{
						_logger.Error("Unable to retry VDDK request. User permissions was changed on the host.");
						_vsphereService.RemoveCachedEsxServer(_esxVirtualMachineClient.GetEsxServer());
						throw;
					}

					if (number == _maxRetries.Value)
					{
						_logger.Error("Unable to retry VDDK request. Maximum retry count reached.");
						// After the last attempt, an out-of-memory VDDK error found as the direct
						// inner exception is wrapped in an InvalidOperationException with a
						// localized message. Any other error is re-thrown as is.
						var vddkApiException1 = e.InnerException as VddkApiException;
						if (vddkApiException1 != null && vddkApiException1.Error == VixError.VIX_E_OUT_OF_MEMORY)
						{
							throw new InvalidOperationException(VSphereLocalization.ErrorNotEnoughMemoryOnHost, vddkApiException1);
						}
						throw;
					}

					// Closing here makes the next action() reopen the disk and connection through
					// the VirtualDisk property.
					TryEnsureVddkDiskClosed();

					var milliseconds = number * 2000; // Increase the retry delay on each retry
					_logger.Info(
						"Retrying VDDK request for the {0} time of {1} in {2} milliseconds",
						number,
						_maxRetries.Value,
						milliseconds);

					System.Threading.Thread.Sleep(milliseconds);
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's should be")]
		private EsxVolumeMetadata GetVolumeMetadata(LogicalVolumeInfo logicalVolume, PhysicalVolumeInfo physicalVolume, int volumeNumber, IEnumerable<DynamicVolumeExtent> extents = null)
		{
			// Defaults describe the whole disk. For example, capacityInKB 1048576 and 512-byte
			// sectors give 1073741824 bytes and the extent 0..2097151.
			var sectorSize = _vmdkVirtualDiskFactory.SectorSize;
			var sizeInBytes = (ulong)(_vimVirtualDisk.capacityInKB * 1024);
			var logicalExtents = new List<EsxVolumeExtent> { new EsxVolumeExtent { StartSectorOffset = 0, EndSectorOffset = sizeInBytes / sectorSize - 1 } };

			var fsType = FileSystemType.Unrecognized;
			uint volumeSerialNumber = 0;
			uint sectorsPerCluster = 0;
			var volumeLabel = string.Empty;

			// Both a logical volume and extents are needed to replace the whole-disk default. With
			// extents null, the volume's file system and size are not read either.
			if (logicalVolume != null
				&& extents != null)
			{
				// Standard disk extents computation
				logicalExtents.Clear();
				logicalExtents.AddRange(extents.Select(x => new EsxVolumeExtent
				{
					StartSectorOffset = (ulong)x.DiskOffsetLba,
					EndSectorOffset = (ulong)(x.DiskOffsetLba + x.SizeLba - 1)
				}));

				// Sorting puts the lowest start sector first. ToVolumeName uses that minimum to
				// tell a volume name from the disk name.
				logicalExtents.Sort((x, y) => x.StartSectorOffset.CompareTo(y.StartSectorOffset));

				sizeInBytes = (ulong)logicalVolume.Length;
				sectorSize = (ulong)logicalVolume.PhysicalGeometry.BytesPerSector;

				fsType = FileSystemTypeDetector.Detect(logicalVolume);
				volumeSerialNumber = VolumeSerialNumberDetector.Detect(logicalVolume, fsType);
				sectorsPerCluster = VolumeSectorsPerClusterDetector.Detect(logicalVolume, fsType);
				volumeLabel = GetVolumeLabel(logicalVolume);
			}

			var volumeName = ToVolumeName(logicalExtents, volumeNumber, volumeLabel);

			var isSystem = false;
			var isBoot = false;
			var partitionStyle = PartitionStyle.Raw;
			var partitionType = Guid.Empty;
			var isEfiSystemPartition = false;

			if (physicalVolume != null)
			{
				// On GPT, both system and boot are true only for EFI System or BIOS Boot partition
				// types. The EFI flag is set from the partition's type text, not from its GUID.
				if (physicalVolume.VolumeType == PhysicalVolumeType.GptPartition)
				{
					isEfiSystemPartition = physicalVolume.Partition.TypeAsString == "EFI System";
					partitionType = physicalVolume.Partition.GuidType;
					isSystem = partitionType == GuidPartitionTypes.EfiSystem
					           || partitionType == GuidPartitionTypes.BiosBoot;
					isBoot = partitionType == GuidPartitionTypes.EfiSystem
					         || partitionType == GuidPartitionTypes.BiosBoot;
					partitionStyle = PartitionStyle.Gpt;
				}
				else if (physicalVolume.VolumeType == PhysicalVolumeType.BiosPartition)
				{
					isEfiSystemPartition = physicalVolume.Partition.TypeAsString == "EFI";
					// On MBR, the active flag sets both system and boot.
					var partitionInfo = physicalVolume.Partition as BiosPartitionInfo;
					isSystem = partitionInfo.IsActive;
					isBoot = partitionInfo.IsActive;
					partitionStyle = PartitionStyle.Mbr;
				}
			}

			// When the file system is not recognized, the partition type text is appended to the
			// display name, for example "\\Hard disk 1\Volume 2 - Linux swap". Type text
			// containing SWAP, in any case, marks the volume as Swap.
			if (fsType == FileSystemType.Unrecognized
				&& logicalVolume != null
				&& physicalVolume != null
				&& physicalVolume.Partition != null)
			{
				volumeName.DisplayName = string.Join(" - ", volumeName.DisplayName, physicalVolume.Partition.TypeAsString);

				if (physicalVolume.Partition.TypeAsString.ToUpperInvariant().Contains("SWAP"))
				{
					fsType = FileSystemType.Swap;
				}
			}

			var result = new EsxVolumeMetadata
			{
				SnapshotMetadata = new EsxVolumeSnapshotMetadata
				{
					ChangeId = _vimVirtualDisk.GetChangeId(),
				},
				DeviceId = _vimVirtualDisk.GetId(),
				Name = volumeName.GuidName,
				DisplayName = volumeName.DisplayName,
				CapacityInBytes = sizeInBytes,
				EsxVolumeExtents = new EsxVolumeExtentCollection(logicalExtents),
				BytesPerSector = sectorSize,
				FileSystem = fsType,
				DiskNumber = (uint)_vimVirtualDisk.key,
				IsSystem = isSystem,
				GuidType = partitionType,
				PartitionStyle = partitionStyle,
				VolumeIndex = (uint)(volumeNumber > 0 ? volumeNumber - 1 : 0),
				IsEfiPartition = isEfiSystemPartition,
				VolumeSerialNumber = volumeSerialNumber,
				AllocationUnitSize = (uint)(sectorsPerCluster > 0 ? (int)(sectorsPerCluster * sectorSize) : 1024 * 1024),
				IsBoot = isBoot
			};

			return result;
		}

		private VolumeName ToVolumeName(IEnumerable<EsxVolumeExtent> extents, int volumeNumber, string volumeLabel)
		{
			// A volume whose lowest extent starts at sector 0 is named like the whole disk. Any
			// other start gives a volume name keyed by the disk id and the starting sector's
			// decimal text.
			var minOffset = extents.Min(x => x.StartSectorOffset);

			if (minOffset != 0)
			{
				// NOTE: This preserve identity on in case of snapshot hierarchy.
				// IMPORTANT: Also used in the guest in order to find boot, system and policy volume
				var volumeGuidName = minOffset.ToString(CultureInfo.InvariantCulture).ToGuid(true).ToString();
				var volumeNameNonCanonical = string.Format(CultureInfo.InvariantCulture, @"\EsxVolume\{0}\{1}",
					_vimVirtualDisk.GetId(), volumeGuidName);

				// For example, disk label "Hard disk 1", number 2 and label "Data" give "\\Hard
				// disk 1\Volume 2 Data".
				var displayName =
					string.Format(CultureInfo.InvariantCulture, @"\\{0}\Volume {1}", _vimVirtualDisk.deviceInfo.label,
						volumeNumber);

				if (!string.IsNullOrWhiteSpace(volumeLabel))
				{
					displayName = string.Join(" ", displayName, volumeLabel);
				}

				return new VolumeName(volumeNameNonCanonical, displayName);
			}

			return GetDiskAsVolumeName();
		}

		private VolumeName GetDiskAsVolumeName()
		{
			// Builds "\EsxDisk\{disk id}\{unit number}", with "\\" plus the device label as
			// display name.
			var unitNumber = _vimVirtualDisk.unitNumber.ToString(CultureInfo.InvariantCulture);
			var volumeNameNonCanonical = string.Format(CultureInfo.InvariantCulture,
				@"\EsxDisk\{0}\{1}", _vimVirtualDisk.GetId(), unitNumber);

			var displayName =
				string.Format(CultureInfo.InvariantCulture, @"\\{0}", _vimVirtualDisk.deviceInfo.label);

			return new VolumeName(volumeNameNonCanonical, displayName);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "volumeLabel is optional. It is more important not to throw.")]
		private string GetVolumeLabel(LogicalVolumeInfo logicalVolume)
		{
			// A volume with no detected file system info, or whose file system fails to open, gets
			// an empty label and no exception.
			var fileSystemInfo = FileSystemTypeDetector.GetFileSystemInfo(logicalVolume);
			if (fileSystemInfo != null)
			{
				try
				{
					using (var volumeFileSystem = fileSystemInfo.Open(logicalVolume))
					{
						return volumeFileSystem.VolumeLabel;
					}
				}
				catch (Exception e)
				{
					_logger.TraceException(e, "Failed to get volume label for disk '{0}'", _vimVirtualDisk.deviceInfo.label);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Opens the disk of the backup snapshot: read-only from the snapshot, or for writing (see OpenVddkDiskForWrite).
		/// </summary>
		private void OpenVddkDisk()
		{
			// The backup snapshot is the one named with the cached agent id. If no such snapshot
			// exists, snapshotMor stays null.
			var snapshotName = EsxVirtualMachine.GetCachedAgentId().ToString();
			var snapshot = EsxVirtualMachine.GetSnapshots().FirstOrDefault(x => x.Name == snapshotName);
			var snapshotMor = snapshot == null ? null : snapshot.Id;
			var snapshotPath = _vimVirtualDisk.GetFileName();
			var rootParent = _vimVirtualDisk.GetRootParent();
			// The base path is the root parent of the disk chain, or the disk's own file when
			// there is no parent.
			var basePath = rootParent == null ? snapshotPath : rootParent.fileName;

			if (_isReadOnly)
			{
				// The read-only path always opens the Target with the ReadOnly flag and the user's
				// preferred transport; it never tries direct SAN.
				OpenVddkDisk(basePath, snapshotPath, snapshotMor, VirtualDiskTarget.Target, OpenFlags.ReadOnly, _preferredTransport);
			}
			else
			{
				OpenVddkDiskForWrite(basePath, snapshotPath, snapshotMor);
			}
		}

		/// <summary>
		/// Closes the disk and then its connection; both are opened again on the next read or write.
		/// </summary>
		private void EnsureVddkDiskClosed()
		{
			lock (_virtualDiskLock)
			{
				// Both fields are cleared before disposal, so even when Dispose throws, the next
				// access reopens. The finally block still disposes the connection if disposing the
				// disk fails.
				var disk = _vmdkVirtualDisk;
				var connection = _connection;
				_vmdkVirtualDisk = null;
				_connection = null;
				try
				{
					if (disk != null)
					{
						disk.Dispose();
					}
				}
				finally
				{
					if (connection != null)
					{
						connection.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Fails when the library opened the disk with a transport mode that is not among the preferred ones.
		/// </summary>
		private void CheckTransport(string preferredTransport)
		{
			// Accepts any mode when there is no preference, or when the library reports no mode.
			_actualTransport = _vmdkVirtualDisk.TransportMode;
			_logger.Debug("Disk '{0}' is opened with the '{1}' transport mode", _vimVirtualDisk.deviceInfo.label, _actualTransport);
			if (string.IsNullOrWhiteSpace(preferredTransport) || string.IsNullOrEmpty(_actualTransport))
			{
				return;
			}

			// For example, "san:hotadd" splits into "san" and "hotadd". An actual mode of "HOTADD"
			// matches, since the comparison ignores case, while "nbd" throws.
			var preferredModes = preferredTransport.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
			if (!preferredModes.Any(mode => string.Equals(mode.Trim(), _actualTransport, StringComparison.OrdinalIgnoreCase)))
			{
				throw new VddkInvalidTransportException(FormatErrorCannotOpenVirtualDisk());
			}
		}

		private static bool IsRetriable(Exception e)
		{
			// Checks the exception and every exception Flatten returns for it. Connection, socket,
			// I/O, service-call and transport errors, as well as VDDK API errors, count as
			// retriable; anything else stops DoWithRetry.
			return e
				.Flatten()
				.Any(
					ex =>
						ex is VddkApiOperationFailedException
						|| ex is VddkApiException
						|| ex is VddkConnectionException
						|| ex is SocketException
						|| ex is System.IO.IOException
						|| ex is WCFClientBase.ServiceMethodCallFailedException
						|| ex is VddkInvalidTransportException);
		}

		private static bool IsVolumeVisible(EsxVolumeMetadata volumeMetadata)
		{
			// Microsoft reserved and unknown GPT partitions are not reported as separate volumes.
			return volumeMetadata.GuidType != GptPartitionType.PartitionMsftReserved
			       && volumeMetadata.GuidType != GptPartitionType.UnknownPartition;
		}

		private static bool ProtectAsDisk(LogicalVolumeInfo[] logicalVolumes)
		{
			// The disk is protected as one unit when any volume needs it, or when every volume is
			// a Microsoft reserved partition.
			return logicalVolumes.Any(ProtectAsDisk)
				|| logicalVolumes.All(x => x.PhysicalVolume.Partition.GuidType == GptPartitionType.PartitionMsftReserved);
		}

		private static bool ProtectAsDisk(LogicalVolumeInfo logicalVolume)
		{
			// Volumes without a physical volume or partition, volumes covering the entire disk,
			// and Storage Spaces partitions force whole-disk protection.
			if (logicalVolume == null
				|| logicalVolume.PhysicalVolume == null
				|| logicalVolume.PhysicalVolume.Partition == null)
			{
				return true;
			}

			if (logicalVolume.PhysicalVolume.VolumeType == PhysicalVolumeType.EntireDisk
				|| logicalVolume.PhysicalVolume.Partition.GuidType == GptPartitionType.PartitionStorageSpaces)
			{
				return true;
			}

			var lvmTypes = new[] { "LVM", "Logical Volume Manager", "RAID" };
			// The Contains check is case-sensitive. A type such as "Linux LVM" or "Linux RAID"
			// matches, while lower-case "lvm" would not.
			return lvmTypes.Any(logicalVolume.PhysicalVolume.Partition.TypeAsString.Contains);
		}
	}
}
