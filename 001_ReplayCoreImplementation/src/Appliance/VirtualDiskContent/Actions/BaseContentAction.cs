/*
 * Mounts the volume on the first partition of a requested disk as one step of an appliance content
 * action, then records the request in the provisioning configuration. The volume gets either a
 * free drive letter or an empty directory access path, and RollbackAction removes whichever was
 * asked for. ContentRequest must be set before PerformAction or RollbackAction is called, because
 * both read it without a null check. Failures inside PerformAction are returned in the result
 * instead of thrown. Derived actions build on the progress event, GetContentParameters and the
 * protected dependencies.
 */
#region Usings

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

#endregion

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
    /// <summary>
    /// An abstract class that provides base functionality for all
    /// appliance content actions
    /// </summary>
    public abstract class BaseContentAction : IVirtualDiskContentAction
    {
        #region Constructor

        /// <summary>
        /// Initializes the action and makes it ready for processing
        /// </summary>
        /// <param name="msftStorageObjectsProvider"></param>
        /// <param name="msftStorageMetadataService"></param>
        /// <param name="applianceProvisioningVolumeConfigurationManager"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="diskName"></param>
        internal BaseContentAction(IMsftStorageObjectsProvider msftStorageObjectsProvider, IMsftStorageMetadataService msftStorageMetadataService, IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager, CancellationToken cancellationToken, string diskName)
        {
            // The dependencies are stored as given and none is checked for null here; the
            // cancellation token is only kept for derived actions, since no code in this class
            // reads it.
            MsftStorageObjectsProvider = msftStorageObjectsProvider;
            ConfigurationManager = applianceProvisioningVolumeConfigurationManager;
            _msftStorageMetadataService = msftStorageMetadataService;
            DiskName = diskName;
            CancellationToken = cancellationToken;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets or sets content request
        /// </summary>
        public InstallContentRequestBase ContentRequest { get; set; }

        /// <summary>
        /// Cancellation token
        /// </summary>
        public CancellationToken CancellationToken { get; private set; }

        /// <summary>
        /// Performs action
        /// </summary>
        /// <returns>Action result</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a part of complex recovery logic")]
        public virtual VirtualDiskContentActionResult PerformAction()
        {
            VirtualDiskContentActionResult result = new VirtualDiskContentActionResult();

            try
            {
                // The mount is applied before the configuration update, so the configuration only
                // records a request whose volume was mounted. If the update throws, the mount
                // stays in place until RollbackAction is called.
                ApplyAccessPath();

                ConfigurationManager.UpdateProvisioningConfiguration(ContentRequest, DiskName);
            }
            catch (Exception ex)
            {
                // Every exception from mounting or from the configuration update, including the
                // ContentActionException thrown for invalid requests, ends here and becomes a
                // Failed result that carries the exception. This method does not call
                // RollbackAction itself.
                Logger.WarnException(ex, "Failed to perform a content action for disk: {0}. Initiating a rollback ...", DiskName);

                result.ResultType = VirtualDiskContentActionResultType.Failed;
                result.ErrorException = ex;
            }

            return result;
        }

        /// <summary>
        /// Rolls action back
        /// </summary>
        public virtual void RollbackAction()
        {
            // Only the drive letter or access path is undone here. The provisioning configuration
            // written in PerformAction is left as it is unless a derived class overrides this
            // method.
            RemoveAccessPath();
        }

        #endregion

        /// <summary>
        /// Content progress changed event
        /// </summary>
        public event EventHandler<VirtualDiskContentEventArgs> ContentProgressChanged;

        #region Protected Methods and Properties

        /// <summary>
        /// Notifies that content progress has been changed
        /// </summary>
        /// <param name="currentProgress"></param>
        /// <param name="totalProgress"></param>
        /// <param name="phase"></param>
        protected void NotifyProgressChanged(ulong currentProgress, ulong totalProgress, string phase)
        {
            // With no subscribers, progress reports are dropped. Handlers run synchronously on the
            // thread that reports progress.
            if (ContentProgressChanged != null)
            {
                ContentProgressChanged(this, new VirtualDiskContentEventArgs { CurrentProgress = currentProgress, TotalProgress = totalProgress, Phase = phase });
            }
        }

        /// <summary>
        /// Applies an access path to a drive
        /// </summary>
        protected void ApplyAccessPath()
        {
            // There are three cases: nothing requested (skip), both requested (error), or exactly
            // one requested (apply it).
            bool assignDriveLetter = ContentRequest.AssignDriveLetter;
            bool useAccessPath = !String.IsNullOrEmpty(ContentRequest.AccessPath);

            if (!useAccessPath && !assignDriveLetter)
            {
                _logger.Debug("Neither drive letter nor access path is requested. Skipping action ...");
                return;
            }

            // Only one of drive letter or access path may be used for a volume. Because this
            // throws inside PerformAction, the caller sees a Failed result with this exception.
            if (assignDriveLetter && useAccessPath)
            {
                _logger.Debug("Both access path and assign drive letter specified. This is not supported. Volume type: {0}, access path: {1}",
                    ContentRequest.ContentParameters.ApplianceVolumeType, ContentRequest.AccessPath);

                string message = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.DriveLetterAndAccessPathDetected, ContentRequest.ContentParameters.ApplianceVolumeType.ToLocalizedString());

                throw new ContentActionException(message);
            }

            IMsftDisk disk = MsftStorageObjectsProvider.GetDiskByNumber(ContentRequest.DiskNumber);
            // Only the first partition of the disk is mounted, so the disk is expected to carry
            // its content volume there.
            IMsftPartition partition = disk.GetFirstPartition();

            if (assignDriveLetter)
            {
                AssignDriveLetter(partition);
            }
            else
            {
                AssignAccessPath(partition);
            }

            // The storage metadata is refreshed so that later reads see the new drive letter or
            // access path.
            _msftStorageMetadataService.ForceMsftDisksUpdate();
        }

        private void RemoveAccessPath()
        {
            // This uses the same skip rule as ApplyAccessPath, but if both options are set, it
            // tries to remove both instead of rejecting the request.
            if (String.IsNullOrEmpty(ContentRequest.AccessPath) && !ContentRequest.AssignDriveLetter)
            {
                return;
            }

            IMsftDisk disk = MsftStorageObjectsProvider.GetDiskByNumber(ContentRequest.DiskNumber);
            IMsftPartition partition = disk.GetFirstPartition();

            if (ContentRequest.AssignDriveLetter)
            {
                // This removes whatever letter the partition has, which covers both a letter
                // chosen by AssignDriveLetter and one picked by the system fallback.
                partition.RemoveDriveLetter();
            }

            if (!String.IsNullOrEmpty(ContentRequest.AccessPath))
            {
                partition.RemoveAccessPath(ContentRequest.AccessPath);

                // Directory.Delete without the recursive flag throws if the directory is not
                // empty. Such an exception, like any other here, leaves RollbackAction unhandled.
                if (Directory.Exists(ContentRequest.AccessPath))
                {
                    Directory.Delete(ContentRequest.AccessPath);
                }
            }

            _msftStorageMetadataService.ForceMsftDisksUpdate();
        }

        private void AssignDriveLetter(IMsftPartition partition)
        {
            // A letter counts as taken if it is a mount point in the current provisioning
            // configuration or a drive that exists now. DriveInfo names use the "X:\" form, which
            // matches the candidate format.
            var existingVolumePaths = ConfigurationManager.EnumerateVolumeMountPointsForCurrentProvisioningConfiguration().ToList();
            var currentDrives = DriveInfo.GetDrives().Select(i => i.Name).ToList();

            string mountPoint = String.Empty;

            // The search starts at D, so A to C are never chosen. For example, with C, D and E in
            // use, D and E are rejected and the loop stops with "F:\".
            for (char driveLetter = 'D'; driveLetter <= 'Z'; driveLetter++)
            {
                mountPoint = String.Format(CultureInfo.InvariantCulture, "{0}:\\", driveLetter);

                if (existingVolumePaths.Any(mp => String.Equals(mp, mountPoint, StringComparison.OrdinalIgnoreCase)) ||
                    currentDrives.Any(mp => String.Equals(mp, mountPoint, StringComparison.OrdinalIgnoreCase)))
                {
                    // Clearing the candidate means that if every letter from D to Z is taken,
                    // mountPoint is empty after the loop and the fallback below is used.
                    mountPoint = String.Empty;
                }
                else
                {
                    break;
                }
            }

            if (String.IsNullOrEmpty(mountPoint))
            {
                _logger.Debug("An attempt to find a suitable drive letter had failed: assigning the first available drive letter");

                // Assign a default drive letter
                mountPoint = partition.AssignDriveLetter();
            }
            else
            {
                // The chosen letter is applied as an access path in "F:\" form rather than through
                // the letter-assignment call.
                partition.AddAccessPath(mountPoint);
            }

            _logger.Debug("The letter '{0}' has been assigned to partition {1} on the disk {2}", mountPoint, partition.PartitionNumber, partition.Disk.DiskNumber);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        private void AssignAccessPath(IMsftPartition partition)
        {
            // A missing directory is created so that the partition can be mounted into it.
            if (!Directory.Exists(ContentRequest.AccessPath))
            {
                _logger.Debug("Creating '{0}' directory", ContentRequest.AccessPath);
                Directory.CreateDirectory(ContentRequest.AccessPath);
            }

            try
            {
                // Mounting needs an empty directory, so any existing file or subdirectory causes
                // the request to be refused.
                bool dirEmpty =
                    !Directory.EnumerateFileSystemEntries(ContentRequest.AccessPath).Any();

                if (!dirEmpty)
                {
                    string message = SafeFormatter.Format(ApplianceLocalization.Culture,
                        ApplianceLocalization.DirectoryNotEmptyError, ContentRequest.AccessPath);

                    throw new ContentActionException(message);
                }
            }
            catch (ContentActionException)
            {
                // This rethrow keeps the non-empty-directory refusal from being caught by the
                // general handler below, which would otherwise delete the user's contents.
                throw;
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to enumerate files in {0} directory. The directory will be re-created.", ContentRequest.AccessPath);

                // If the directory could not be listed for any other reason, it is deleted with
                // its contents and created again, and mounting then goes ahead.
                RecreateDirectory(ContentRequest.AccessPath);
            }

            partition.AddAccessPath(ContentRequest.AccessPath);

            // It's very tricky:it looks like Windows applies default drive letter for a partition
            // eventually and it's possible to remove it ONLY once
            partition.DisableDefaultDriveLetter();

            _logger.Debug("The access path '{0}' has been assigned to partition {1} on the disk {2}. Default drive letter assignment disabled", ContentRequest.AccessPath, partition.PartitionNumber, partition.Disk.DiskNumber);
        }

        private static void RecreateDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                // The recursive delete removes everything under the path before the empty
                // directory is created again.
                Directory.Delete(path, true);
            }

            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Gets disk name
        /// </summary>
        /// <summary>
        /// The content parameters of the request as the kind this action installs; any other kind is refused
        /// with the message given.
        /// </summary>
        protected T GetContentParameters<T>(string castErrorMessage)
            where T : VirtualDiskContentParameters
        {
            // A missing request and a request whose parameters are of another type both end in the
            // same exception. For example, asking for a derived parameter type when the request
            // holds a different one throws a ContentActionException with castErrorMessage.
            var contentParameters = ContentRequest == null ? null : ContentRequest.ContentParameters as T;
            if (contentParameters == null)
            {
                throw new ContentActionException(castErrorMessage);
            }

            return contentParameters;
        }

        /// <summary>
        /// The disk name is the key passed to the configuration update and the name used in failure
        /// log messages.
        /// </summary>
        protected string DiskName { get; private set; }

        /// <summary>
        /// Gets Msft storage objects provider
        /// </summary>
        protected IMsftStorageObjectsProvider MsftStorageObjectsProvider { get; private set; }

        /// <summary>
        /// Gets appliance provisioning volume configuration manager
        /// </summary>
        protected IApplianceProvisioningVolumeConfigurationManager ConfigurationManager { get; private set; }

        /// <summary>
        /// Gets logger instance
        /// </summary>
        protected ILogger Logger
        {
            // Derived classes share the same logger instance that this class uses for its own
            // messages.
            get { return _logger; }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// The metadata service is private, so only the mount and unmount steps in this class force
        /// a disk metadata refresh.
        /// </summary>
        private readonly IMsftStorageMetadataService _msftStorageMetadataService;
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion
    }
}
