using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Implementation.Mounts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.DatabaseChecks
{
	/// <summary>
	/// Utility class to support execution of a database check operation.
	/// </summary>
	public class CheckJobHelper : ICheckJobHelper, IDisposable
	{
		#region Constructors [Public]

		/// <summary>
		/// Initializes a new instance of the <see cref="CheckJobHelper" /> class.
		/// </summary>
		public CheckJobHelper(
			ILocalMountFactory localMountFactory,
			ILocalMountService localMountService,
			Func<IVolumeImage, string> mountSubfolderFunc)
		{
			_localMountFactory = localMountFactory;
			_localMountService = localMountService;
			_mountSubfolderFunc = mountSubfolderFunc;
			_currentMounts = new List<ILocalMount>();
		}

		#endregion Constructors [Public]

		#region Properties [Private]

		private static string CmdExeFilePath
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
			}
		}

		/// <summary>
		/// Both executables are taken from the system folder, not found through a PATH search.
		/// </summary>
		private static string ChkDskExeFilePath
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "chkdsk.exe");
			}
		}

		#endregion Properties [Private]

		#region Methods [Public]

		/// <summary>
		/// Performs a disk check.
		/// </summary>
		/// <param name="volumeImage">The volume image to check.</param>
		/// <param name="settings">Run time item for checking a recovery point.</param>
		/// <param name="cancellationToken">Allows to cancel the operation.</param>
		/// <exception cref="InvalidOperationException">Thrown if the check process fals to start.</exception>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to hide dismount exceptions")]
		public void CheckDisk(IVolumeImage volumeImage, RecoveryPointsCheckSettings settings, CancellationToken cancellationToken)
		{
			var sw = new Stopwatch();
			// Cancellation is checked only here. Once chkdsk starts, it runs until it exits or the
			// settings timeout expires.
			cancellationToken.ThrowIfCancellationRequested();
			int exitCode = -1;

			try
			{
				// The volume is mounted read-only for the check.
				var mountInfo = MountVolumeImage(volumeImage, false);
				string guid = mountInfo.MountedVolume.GuidName;

				if (string.IsNullOrEmpty(guid))
				{
					_logger.Debug("Mounted volume name is empty.");
					throw new InvalidOperationException("Mounted volume name is empty.");
				}
				else if (guid.EndsWith(@"\", StringComparison.Ordinal))
				{
					// The GUID volume name is passed to chkdsk without its trailing separator.
					guid = guid.Substring(0, guid.Length - 1);
				}

				sw.Start();
				// The timing covers only the chkdsk run, not mount or dismount.
				exitCode = ExecuteCheckdiskCheckingProcess(guid, settings);
				sw.Stop();
			}
			finally
			{
				// If dismounted an exception is thrown
				try { DismountVolumeImage(volumeImage); }
				catch { }
			}

			_logger.Info("Check disk checking took: {0}", sw.Elapsed.ToString());

			// Any non-zero exit code fails the check, including the code left after a timeout
			// kill.
			if (exitCode != 0)
			{
				string message = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CheckDiskHostExitedWithCode, exitCode);
				_logger.Error(RecoveryPointsLocalization.CheckDiskHostExitedWithCode, exitCode);
				throw new InvalidOperationException(message);
			}
		}

		/// <summary>
		/// Mounts the volume image and waits for the mount to be finished.
		/// </summary>
		public LocalMountInfo MountVolumeImage(IVolumeImage volumeImage, bool mountWritable)
		{
			return MountVolumeImageInternal(volumeImage, mountWritable, false);
		}

		/// <summary>
		/// Mounts the volume image and waits for the mount to be finished.
		/// </summary>
		public LocalMountInfo MountVolumeImageWithTimeout(IVolumeImage volumeImage, bool mountWritable)
		{
			return MountVolumeImageInternal(volumeImage, mountWritable, true);
		}

		/// <summary>
		/// Dismounts the automatically mounted volume image.
		/// </summary>
		/// <param name="volumeImage">The volume image.</param>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
		public void DismountVolumeImage(IVolumeImage volumeImage)
		{
			string mountPoint = null;
			try
			{
				mountPoint = GetEstimatedMountPointForVolumeImage(volumeImage);
				bool deleteDirectory = false;
				lock (_currentMountsLock)
				{
					// With no tracked mount, only the estimated mount directory is deleted. A
					// mount whose Dismount leaves it mounted stays in the list.
					var existingMount = _currentMounts.FirstOrDefault(x => x.VolumeImage == volumeImage);
					if (existingMount != null)
					{
						existingMount.Dismount();
						if (existingMount.IsDismounted)
						{
							_logger.Debug("Volume image '{0}' at '{1}' has been dismounted", volumeImage.DisplayName, mountPoint);
							_currentMounts.Remove(existingMount);
						}
					}
					else
					{
						deleteDirectory = true;
					}
				}

				if (deleteDirectory)
				{
					LocalMount.DeleteDirectory(mountPoint, true);
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorException(ex, "Dismount of volume image '{0}' at '{1}' failed", volumeImage.DisplayName, mountPoint ?? "null");
				throw;
			}
		}

		/// <summary>
		/// Dismounts all mounted volume images.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
		public void DismountAllMountedVolumeImages()
		{
			var mountDirectories = new List<string>();
			lock (_currentMountsLock)
			{
				// Create a copy to work with, because Dismounts remove the item from _currentMounts
				var mounts = new List<ILocalMount>(_currentMounts);

				foreach (ILocalMount mount in mounts)
				{
					// Unmount the local mounts
					try
					{
						// Dismount repeats until the mount reports dismounted. An exception ends
						// the attempts for this mount.
						while (!mount.IsDismounted)
						{
							DismountVolumeImage(mount.VolumeImage);
						}
					}
					// Ignore errors, e.g. that the volume is still mounted with other volumes (device busy).
					catch { }

					// store the path for deletion after umounting all mounts
					var expectedMountDirectory = GetEstimatedMountsDirectory(mount.VolumeImage);
					// Mounts can share one subfolder, for example one per job id, so each
					// directory is listed once and deleted only after every dismount.
					if (!mountDirectories.Contains(expectedMountDirectory))
					{
						mountDirectories.Add(expectedMountDirectory);
					}
				}
			}

			// A failure to delete one directory is logged, and the remaining directories are still
			// processed.
			foreach (var mountDirectory in mountDirectories)
			{
				try
				{
					LocalMount.DeleteDirectory(mountDirectory, true);
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Failed to delete the mount root directory '{0}'", mountDirectory);
				}
			}
		}

		/// <summary>
		/// Gets the database file locations.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <returns>A collection of  database file locations.</returns>
		public IEnumerable<DatabaseFileInfo> GetDatabaseFileLocations(Database database)
		{
			// Log files come first. Union drops duplicates by DatabaseFileInfo's own equality, and
			// the result is evaluated lazily.
			var logFiles = database.LogFiles.Select(x => x.ToDatabaseFileInfo());
			var dataFiles = database.FileGroups.SelectMany(x => x.DataFiles.Select(y => y.ToDatabaseFileInfo()));

			return logFiles.Union(dataFiles);
		}

		/// <summary>
		/// Gets the volume image by specific path or volume name.
		/// </summary>
		/// <param name="recoveryPoint">The recovery point.</param>
		/// <param name="path">The path to the volume.</param>
		/// <param name="volumeName">The volume name.</param>
		/// <returns>
		/// Matching volume image.
		/// </returns>
		public IVolumeImage GetVolumeImageFromPathOrVolumeName(IRecoveryPoint recoveryPoint, string path, VolumeName volumeName)
		{
			// A non-empty volume name takes precedence over the path.
			return volumeName.IsNullOrEmpty() ? GetVolumeImageFromPath(recoveryPoint, path) : GetVolumeImageFromVolumeName(recoveryPoint, volumeName);
		}

		/// <summary>
		/// Gets the volume image by specific path.
		/// </summary>
		/// <param name="recoveryPoint">The recovery point.</param>
		/// <param name="path">The path to the volume.</param>
		/// <returns>
		/// Matching volume image.
		/// </returns>
		public IVolumeImage GetVolumeImageFromPath(IRecoveryPoint recoveryPoint, string path)
		{
			var mountPoints = new Dictionary<string, IVolumeImage>();
			foreach (IVolumeImage volumeImage in recoveryPoint.VolumeImages)
			{
				Volume volume = GetVolumeFromVolumeImage(volumeImage);
				if (volume.MountPointsSpecified)
				{
					foreach (string mountPoint in volume.MountPoints)
					{
						// A null or separator-only entry such as "\" trims to empty and is skipped
						// below.
						string modifyMountPoint = (mountPoint ?? string.Empty).TrimEnd(new[] { '\\', '/' });

						if (string.IsNullOrWhiteSpace(modifyMountPoint))
						{
							_logger.Trace("Skipped adding empty mount point for volume {0}.", volume.DisplayName);
							continue;
						}

						// Dictionary.Add throws ArgumentException if two volume images report the
						// same trimmed mount point. Keys compare case-sensitively here.
						mountPoints.Add(modifyMountPoint, volumeImage);
					}
				}
			}

			// This uses the same longest-prefix rule, on whole folder names. With keys "C:" and
			// "C:\Mnt\Data", the path "C:\Mnt\Data\db.mdf" picks the second and "C:\Mnt\DataOld\db.mdf"
			// the first. It returns null when no key is a prefix.
			IVolumeImage selectedVolumeImage = mountPoints
				.Where(x => path.StartsWith(x.Key, StringComparison.OrdinalIgnoreCase) &&
					(path.Length == x.Key.Length || path[x.Key.Length] == '\\' || path[x.Key.Length] == '/'))
				.OrderByDescending(x => x.Key.Length)
				.Select(x => x.Value)
				.FirstOrDefault();
			return selectedVolumeImage;
		}

		/// <summary>
		/// Gets the volume image by specific volume name.
		/// </summary>
		/// <param name="recoveryPoint">The recovery point.</param>
		/// <param name="volumeName">The volume name.</param>
		/// <returns>
		/// Matching volume image.
		/// </returns>
		public IVolumeImage GetVolumeImageFromVolumeName(IRecoveryPoint recoveryPoint, VolumeName volumeName)
		{
			return recoveryPoint.VolumeImages.FirstOrDefault(x => x.VolumeName == volumeName);
		}

		/// <summary>
		/// Gets the relative path to physical path on mounted volume image.
		/// </summary>
		/// <param name="volumeImage">The volume image.</param>
		/// <param name="pathOnVolumeImage">The path on volume image.</param>
		public string GetRelativePathFromPathVolumeImage(IVolumeImage volumeImage, string pathOnVolumeImage)
		{
			// Each run of backslashes collapses to one, except where a run begins the "\\?\"
			// prefix, which is kept whole; then "\??\" becomes "\\?\". For example,
			// "D:\\SQL\\\db.mdf" becomes "D:\SQL\db.mdf".
			string cleanPathOnVolumeImage = Regex.Replace(pathOnVolumeImage, @"(?!\\\\\?\\)\\+", @"\")
				.Replace(@"\??\", @"\\?\");

			Volume volume = GetVolumeFromVolumeImage(volumeImage);
			// The longest matching mount point wins, so a path under a nested mount such as
			// "D:\Mnt\Logs" resolves there rather than to "D:". Trailing separators are trimmed so
			// that "D:\" and "D:" compare alike.
			string mountPoint = volume.MountPoints
				.Select(x => x.TrimEnd(new[] { '\\', '/' }))
				.Where(x => cleanPathOnVolumeImage.StartsWith(x, StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(x => x.Length)
				.FirstOrDefault();

			// With no matching mount point, the volume GUID name is tried as a prefix. An empty
			// result means the path is not on this volume.
			if (mountPoint == null)
			{
				if (cleanPathOnVolumeImage.StartsWith(volume.Name.GuidName, StringComparison.OrdinalIgnoreCase))
				{
					mountPoint = volume.Name.GuidName;
				}
				else
				{
					return string.Empty;
				}
			}

			// With mount point "D:" and path "D:\Data\db.mdf" this gives "Data\db.mdf". A path
			// equal to the mount point gives an empty string, meaning the volume root.
			return cleanPathOnVolumeImage.Length > mountPoint.Length ? cleanPathOnVolumeImage.Remove(0, mountPoint.Length).TrimStart(new[] { '\\' }) : string.Empty;
		}

		/// <summary>
		/// Gets the physical path from path on mounted volume image.
		/// </summary>
		/// <param name="volumeImage">The volume image.</param>
		/// <param name="pathOnVolumeImage">The path on volume image.</param>
		public string GetPhysicalPathFromPathOnMountedVolumeImage(IVolumeImage volumeImage, string pathOnVolumeImage)
		{
			string mountPoint = GetEstimatedMountPointForVolumeImage(volumeImage);
			string path = GetRelativePathFromPathVolumeImage(volumeImage, pathOnVolumeImage);

			return string.IsNullOrEmpty(path) ? mountPoint : Path.Combine(mountPoint, path);
		}

		public string GetVolumeNamesForSummary(IEnumerable<IVolumeImage> volumeImages, string actionName)
		{
			// Timestamps use the "G" format in the localization culture. ToList keeps the count
			// below from re-running the query.
			IEnumerable<string> volumeNames = volumeImages
				.Select(x => x.VolumeDisplayName + " " + SafeFormatter.Format(RecoveryPointsLocalization.Culture, "{0:G}", x.UtcCreatedTimestamp))
				.ToList();

			// With 7 images, the first 5 are joined by ", " and "..." is appended.
			bool volumesReduced = volumeNames.Count() > MaxVolumeNamesForSummary;
			if (volumesReduced)
			{
				_logger.Debug("{0} will be performed for next volume images {1}", actionName, volumeNames);                

				// Number of volumes are reduced;
				volumeNames = volumeNames.Take(MaxVolumeNamesForSummary);
			}

			return string.Join(", ", volumeNames) + (volumesReduced ? "..." : string.Empty);
		}

		/// <summary>
		/// Sets the state of the volume.
		/// </summary>
		/// <param name="volumeImage">The volume image.</param>
		/// <param name="state">The state.</param>
		public void SetVolumeState(IVolumeImage volumeImage, RecoveryPointComponentStates state)
		{
			// && binds tighter than ||. So this rejects a state holding both masks, or Passed
			// together with Failed.
			if (state.HasFlag(RecoveryPointComponentStates.PassedFailedUnknownMask) &&
				state.HasFlag(RecoveryPointComponentStates.NotPassedLinkedFailedUnknownMask) || state.HasFlag(RecoveryPointComponentStates.Passed) && state.HasFlag(RecoveryPointComponentStates.Failed))
			{
				throw new ArgumentException(Exchange.ExchangeLocalization.CheckResultCannotBePassedAndFaildSimultaneously);
			}
			// Opposite flags are cleared before the OR, so setting Passed drops an earlier Failed
			// and the reverse. Bits not touched by the state are kept.
			volumeImage.UpdateHeader(header =>
			{
				if (state.HasFlag(RecoveryPointComponentStates.NotPassedLinkedFailedUnknownMask))
				{
					header.VolumeImageComponents.VolumeState &= ~RecoveryPointComponentStates.PassedFailedUnknownMask;
				}
				if (state.HasFlag(RecoveryPointComponentStates.PassedFailedUnknownMask))
				{
					header.VolumeImageComponents.VolumeState &= ~RecoveryPointComponentStates.NotPassedLinkedFailedUnknownMask;
				}
				if (state.HasFlag(RecoveryPointComponentStates.Passed))
				{
					header.VolumeImageComponents.VolumeState &= ~RecoveryPointComponentStates.Failed;
				}
				if (state.HasFlag(RecoveryPointComponentStates.Failed))
				{
					header.VolumeImageComponents.VolumeState &= ~RecoveryPointComponentStates.Passed;
				}
				header.VolumeImageComponents.VolumeState |= state;
			});
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion Methods [Public]

		#region Methods [Private]

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to trap them all")]
		private static int ExecuteCheckdiskCheckingProcess(string volumeMountPoint, RecoveryPointsCheckSettings settings)
		{
			int exitCode = -1;

			var sb = new StringBuilder(SafeFormatter.Format(CultureInfo.InvariantCulture, CheckDiskResultMessage, volumeMountPoint) + Environment.NewLine + Environment.NewLine);

			try
			{
				_logger.Debug("Starting Check disk checking process for mounted volume '{0}'.", volumeMountPoint);
				// GetTempFileName creates an empty file, which the redirection then overwrites.
				var tempFile = Path.GetTempFileName();

				// cmd.exe hosts chkdsk so that its console output can be redirected to the temp
				// file. /C makes cmd exit when the command ends.
				string arguments = SafeFormatter.Format(
					CultureInfo.InvariantCulture,
					"/C \"{0}\" {1} > {2}",
					ChkDskExeFilePath,
					volumeMountPoint,
					tempFile);

				var startInfo = new ProcessStartInfo
				{
					FileName = CmdExeFilePath,
					Arguments = arguments,
					WindowStyle = ProcessWindowStyle.Hidden,
				};

				using (Process process = Process.Start(startInfo))
				{
					if (process == null)
					{
						throw new InvalidOperationException("Non-null object expected");
					}

					_logger.Info("Process with name: '{0}' and id: '{1}' has been started", process.ProcessName, process.Id);
					_logger.Info("Check disk started.");

					// This waits at most the configured timeout. A process still running
					// afterwards is killed and given ProcessExitTimeout (60 s) to end.
					process.WaitForExit((int)settings.CheckDiskCheckHostTimeout.TotalMilliseconds);
					if (!process.HasExited)
					{
						_logger.Info("{0} minutes timeout reached for the Check disk checking process. Terminating started.", settings.CheckDiskCheckHostTimeout.TotalMinutes);

						try
						{
							process.Kill();
							process.WaitForExit(ProcessExitTimeout);
						}
						catch (Exception exception)
						{
							_logger.WarnException(exception, "Exception was caught while terminating the disk checking process.");
						}
						_logger.Info("Disk checking process terminated.");
					}
					else
					{
						_logger.Debug("Disk checking process completed {0}", process.ExitCode == 0 ? "successfully" : string.Format(CultureInfo.InvariantCulture, "with error {0}", process.ExitCode));
					}

					exitCode = process.ExitCode;

					// Remove all lines with line with line break progress message
					string[] resultLines = File.ReadAllText(tempFile).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (var line in resultLines.Where(line => !line.Contains(PercentDoneLiteral)))
					{
						sb.AppendLine(line);
					}

					// Remove temp file (yes, even if the next line throws, we already have the data)
					File.Delete(tempFile);
				}
			}
			catch (Exception ex)
			{
				_logger.DebugException(ex, "Thrown while trying to execute Check disk process");
				throw;
			}
			finally
			{
				// The output is logged even when the run throws; in that case it may hold only the
				// header line.
				_logger.Debug(sb.ToString());
			}

			return exitCode;
		}

		private LocalMountInfo MountVolumeImageInternal(IVolumeImage volumeImage, bool mountWritable, bool useTimeout)
		{
			lock (_currentMountsLock)
			{
				// Interfaces cannot overload ==, so a mount is reused only for the same
				// IVolumeImage instance.
				var existingMount = _currentMounts.FirstOrDefault(x => x.VolumeImage == volumeImage);
				if (existingMount != null)
				{
					_logger.Debug("Volume image '{0}' is already mounted. Using existing mount", volumeImage.DisplayName);
				}
				else
				{
					_logger.Debug("Try to mount RP's {0} volume image {1}", volumeImage.RecoveryPointId, volumeImage.DisplayName);
					string mountPoint = GetEstimatedMountPointForVolumeImage(volumeImage);

					var mountFlags = mountWritable ? MountFlags.LocalVolumeMount : MountFlags.ReadOnly;
					// The mount point is derived from the image alone, so dismount and cleanup can
					// recompute the same path later.
					existingMount = useTimeout
						? _localMountFactory.MountLocalWithTimeout(volumeImage, 0U, mountFlags, mountPoint, "NEGOTIATE", null, CancellationToken.None)
						: _localMountFactory.MountLocal(volumeImage, 0U, mountFlags, mountPoint, "NEGOTIATE", null, CancellationToken.None);

					_logger.Debug("Volume image '{0}' has been mounted", volumeImage.DisplayName);
					_currentMounts.Add(existingMount);
				}

				// Mount is called for both new and reused mounts, and the info is read while the
				// lock is still held.
				existingMount.Mount();
				return existingMount.GetInfo();
			}
		}

		private string GetEstimatedMountsDirectory(IVolumeImage volumeImage)
		{
			// The base path comes from the mount service options, with one subfolder chosen by the
			// supplied function.
			return Path.Combine(_localMountService.GetMountOptions().DefaultMountPointBasePath, _mountSubfolderFunc(volumeImage));
		}

		private string GetEstimatedMountPointForVolumeImage(IVolumeImage volumeImage)
		{
			var invalidChars = Path.GetInvalidFileNameChars();

			var volume = GetVolumeFromVolumeImage(volumeImage);
			// The folder name is the first recorded mount point, or else the display name. Invalid
			// file-name characters become '_', so "D:\" gives "D__".
			var volumeName = volume.MountPointsSpecified ? volume.MountPoints.First() : volume.DisplayName;
			var cleanedUpVolumeName = invalidChars.Aggregate(volumeName, (current, invalidChar) => current.Replace(invalidChar, '_'));

			string mountPoint = Path.Combine(GetEstimatedMountsDirectory(volumeImage), cleanedUpVolumeName);

			return mountPoint;
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose dismounts everything this helper mounted and deletes the mount
				// directories.
				DismountAllMountedVolumeImages();
				_currentMounts = null;
			}
		}

		private static Volume GetVolumeFromVolumeImage(IVolumeImage volumeImage)
		{
			VolumeImageHeader header = volumeImage.ReadHeader();
			// Single throws if the header metadata lists no volume, or more than one, with the
			// image's GUID name.
			var volume = header.Metadata.Volumes.Single(x => x.Name.GuidName == header.Name.GuidName);
			return volume;
		}

		#endregion Methods [Private]

		#region Fields [Private]

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		#endregion Fields [Private]

		#region Constants

		private const int ProcessExitTimeout = 60000;
		private const int MaxVolumeNamesForSummary = 5;
		private const string CheckDiskResultMessage = "Check disk result for mount point {0}:";
		private const string PercentDoneLiteral = "percent complete";

		#endregion Constants

		private readonly ILocalMountFactory _localMountFactory;
		private readonly object _currentMountsLock = new object();
		private readonly ILocalMountService _localMountService;
		private readonly Func<IVolumeImage, string> _mountSubfolderFunc;
		private List<ILocalMount> _currentMounts;
	}
}
