/*
 * Turns a target disk into a bootable bare-metal recovery disk. It can first remove drive-letter
 * style access paths and create and format a new MBR partition. It then copies recovery content
 * from the recovery partition onto that disk and writes a BCD store that boots a RAM-disk image,
 * optionally also adding that loader to the system store. PerformAction runs the whole sequence
 * and turns any exception into a result type instead of throwing. InstallRasrContent mounts both
 * partitions, one inside the other, and does the copy and BCD work inside the inner callback. The
 * two progress fields are shared by the copy loop and the later phase notifications, so the total
 * is set once before the first byte is copied.
 */
namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
#pragma warning disable

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.WmiApi.BootConfiguration;
    using Replay.Common.Implementation.OperatingSystem;
    using Replay.Core.Contracts.Appliance.VirtualDiskContent;
    using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
    using Replay.Localization.Base.Contracts;

    public sealed class RasrContentAction : BaseContentAction
    {
        private readonly IBootConfigurationService _bootConfigurationService;

        private readonly IWin32 _win32;

        private readonly IRasrContentHelper _rasrContentHelper;

        /// <summary>
        /// Chunk size for CopyWithProgress, 1 MiB. A 2.5 MiB file is copied as 1 MiB, 1 MiB and 0.5
        /// MiB chunks, with one progress notification after each.
        /// </summary>
        private const ulong PackageToWrite = 1 * 1024 * 1024;

        /// <summary>
        /// Running byte count across every file copied in this action; it is never reset between
        /// files, so progress grows over the whole content set.
        /// </summary>
        private ulong _currentProgress;

        /// <summary>
        /// Stays zero until the copy callback computes it, so any progress notification before that
        /// reports a total of zero.
        /// </summary>
        private ulong _totalProgress;

        public RasrContentAction(
            IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager,
            IMsftStorageObjectsProvider msftStorageObjectsProvider,
            IWin32 win32,
            IBootConfigurationService bootConfigurationService,
            IRasrContentHelper rasrContentHelper,
            IMsftStorageMetadataService msftStorageMetadataService,
            CancellationToken cancellationToken,
            string diskName)
            : base(
                msftStorageObjectsProvider,
                msftStorageMetadataService,
                applianceProvisioningVolumeConfigurationManager,
                cancellationToken,
                diskName)
        {
            _win32 = win32;
            _bootConfigurationService = bootConfigurationService;
            _rasrContentHelper = rasrContentHelper;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This is a part of complex recovery logic")]
        public override VirtualDiskContentActionResult PerformAction()
        {
            // Starts as success and is only downgraded in the catch block, so a run with no
            // exception reports success.
            var result = new VirtualDiskContentActionResult
                             {
                                 ResultType = VirtualDiskContentActionResultType.Succeded
                             };
            RasrContentParameters contentParameters = null;

            try
            {
                contentParameters = GetContentParameters<RasrContentParameters>(
                    ApplianceLocalization.RasrContentParametersCastError);

                // Access-path order depends on the target kind: a non-USB target gets its access
                // path before installation, while a USB key gets it only at the very end, after
                // the bootable flag and provisioning update.
                if (!contentParameters.IsRasrUsbKey)
                {
                    this.ApplyAccessPath();
                }

                this.InstallRasrContent(contentParameters);

                if (contentParameters.MakeBootable)
                {
                    this.Logger.Debug("Make RASR disk bootable");
                    NotifyProgressChanged(this._currentProgress, this._totalProgress, ApplianceLocalization.MakeDiskBootablePhase);
                    // The volume is looked up by disk number again after installation, so it
                    // reflects the partition that was created and filled above.
                    IStorageVolume volume = ConfigurationManager.FindStorageVolumeByDiskNumber(ContentRequest.DiskNumber);
                    volume.SetBootable();
                }

                if (contentParameters.UpdateProvisioningConfiguration)
                {
                    ConfigurationManager.UpdateProvisioningConfiguration(ContentRequest, DiskName);
                }

                if (contentParameters.IsRasrUsbKey)
                {
                    this.ApplyAccessPath();
                }
            }
            catch (Exception ex)
            {
                this.Logger.ErrorException(ex, "Failed to perform a content action for disk: {0}", DiskName);

                result.ErrorException = ex;
                // Protected exit is chosen only when the parameters were read successfully and
                // describe a USB key. If GetContentParameters itself throws, contentParameters is
                // still null and the plain UnexpectedExit is used.
                result.ResultType = contentParameters != null && contentParameters.IsRasrUsbKey
                                        ? VirtualDiskContentActionResultType.UnexpectedExitProtected
                                        : VirtualDiskContentActionResultType.UnexpectedExit;
            }

            return result;
        }

        private void InstallRasrContent(RasrContentParameters contentParameters)
        {
            if (contentParameters.CreatePartition)
            {
                try
                {
                    // Auto-mount is turned off only while the old access paths are removed and the
                    // new partition is created. The finally block sets it to Enabled even when
                    // partitioning throws.
                    DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Disabled);

                    this.PrepareTargetDisk();
                    this.CreatePartitionAndFormat(contentParameters.PartitionLabel);
                }
                finally
                {
                    DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Enabled);
                }
            }

            // This check runs after any partitioning above, so a missing recovery partition leaves
            // a freshly formatted but empty target disk.
            var recoveryPartition = _rasrContentHelper.FindRecoveryPartition();
            if (recoveryPartition == null)
            {
                throw new InvalidOperationException("Non-null recovery partition object expected");
            }

            var rasrPartition = this.FindRasrPartition();

            // Mounts the recovery partition first and the RASR partition inside it, so the inner
            // callback has both mount points at once. Copying and BCD creation happen entirely
            // within both mounts.
            _rasrContentHelper.PerformPartitionActionWithMountPoint(
                recoveryPartition,
                recoveryMountPoint => _rasrContentHelper.PerformPartitionActionWithMountPoint(
                        rasrPartition,
                        rasrMountPoint =>
                            {
                                var contentToCopy = _rasrContentHelper.CalculateContentToCopy(rasrMountPoint, recoveryMountPoint);
                                // The total is the size of the dictionary keys, which are the
                                // source paths; the loop below passes each key as source and its
                                // value as target.
                                this._totalProgress = _rasrContentHelper.CalculateSizeToCopy(contentToCopy.Keys);

                                this.Logger.Debug("Start copy BMR content");
                                foreach (var fileToCopy in contentToCopy)
                                {
                                    this.CopyWithProgress(fileToCopy.Key, fileToCopy.Value);
                                }

                                this.Logger.Debug("Create BCD metadata");
                                this.NotifyProgressChanged(_currentProgress, _totalProgress, ApplianceLocalization.CreateBcdStorePhase);
                                // The BCD step is reached only after every file has been copied,
                                // so a cancellation or copy failure leaves the disk without a boot
                                // store.
                                this.MakeBcdStore(rasrMountPoint);
                            }));
        }

        #region BCD store management

        private void MakeBcdStore(string rasrMountPoint)
        {
            this.Logger.Debug("Create a new BCD store on the volume '{0}'", rasrMountPoint);
            this.CreateRasrBootConfiguration(rasrMountPoint);

            // Reads the content parameters again instead of receiving them from the caller; the
            // system-store entry is only added when that flag is set.
            var parameters = this.GetContentParameters<RasrContentParameters>(ApplianceLocalization.RasrContentParametersCastError);
            if (parameters.IncludeLoaderInSystemConfiguration)
            {
                this.CreateRasrLoaderInSystemBootConfiguration(rasrMountPoint);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "bootmgr", Justification = "This is correct")]
        private void CreateRasrBootConfiguration(string rootDrivePath)
        {
            this.Logger.Info("Create the new RASR BCD configuration for the volume '{0}'", rootDrivePath);
            // The new store file goes to boot\bcd under the RASR volume root, the place a boot
            // manager on that volume reads.
            var storeFilePath = Path.Combine(rootDrivePath, @"boot\bcd");
            var store = this._bootConfigurationService.CreateStore(storeFilePath, true);

            this.Logger.Debug("Create a {bootmgr} section of the BCD store");
            // The boot manager object uses a fixed identifier. CreateRasrLoaderSection reopens the
            // object by this same string, so the two literals must stay identical.
            var bootManager = store.CreateObject(BcdObjectType.BootManager, "{9dea862c-5cdd-4e70-acc1-f32b344d4795}");
            bootManager.SetString(StringElementType.Description, "Boot Manager");
            // Timeout in the BCD store is in seconds, giving a 30-second boot menu.
            bootManager.SetInteger(IntegerElementType.Timeout, 30);
            bootManager.SetPartitionDevice(DeviceElementType.Device, BcdDeviceType.Boot, string.Empty, string.Empty);

            // Passing null makes the SDI device the boot device, which suits a store that lives on
            // the RASR disk itself.
            this.CreateRasrLoaderSection(store, null);
        }

        private void CreateRasrLoaderInSystemBootConfiguration(string rasrMountPoint)
        {
            var store = this._bootConfigurationService.OpenSystemStore();
            this.CreateRasrLoaderSection(store, rasrMountPoint);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ramdiskoptions", Justification = "This is correct")]
        private void CreateRasrLoaderSection(IBcdStore store, string driveRootFolder)
        {
            // Used only for logging. The branch below tests for null alone, so an empty string
            // takes the partition-device path.
            var debugDriveRootFolderName = !string.IsNullOrEmpty(driveRootFolder) ? driveRootFolder : "<BOOT>";
            this.Logger.Debug("Create a {{ramdiskoptions}} for volume: '{0}'", debugDriveRootFolderName);
            // The RAM-disk options object is created with a fixed identifier; its Id is what both
            // loader device elements below refer to.
            var ramDiskOptions = store.CreateObject(BcdObjectType.RamDiskOptions, "{ae5534e0-a924-466c-b836-758539a3ee3a}");
            ramDiskOptions.SetString(StringElementType.Description, "Ramdisk options");
            ramDiskOptions.SetString(StringElementType.SdiPath, @"\boot\boot.sdi");

            // In the disk's own store the SDI file is found on whatever device was booted. In the
            // system store it must point at the RASR volume's device name, because the machine
            // boots from a different disk.
            if (driveRootFolder == null)
            {
                this.Logger.Debug("SDI device is BOOT device");
                ramDiskOptions.SetPartitionDevice(DeviceElementType.SdiDevice, BcdDeviceType.Boot, string.Empty, string.Empty);
            }
            else
            {
                var volumeName = this._win32.GetVolumeDeviceNameForPartition(driveRootFolder);
                this.Logger.Debug("SDI device is for volume '{0}' is '{1}'", driveRootFolder, volumeName);
                ramDiskOptions.SetPartitionDevice(DeviceElementType.SdiDevice, BcdDeviceType.Partition, volumeName, string.Empty);
            }

            this.Logger.Debug("Create the OS loader sections");
            // No identifier is passed here. The loader's Id is read back from the created object
            // when it is added to the display order.
            var osLoader = store.CreateObject(BcdObjectType.OsLoader, null);
            osLoader.SetString(StringElementType.Description, "Bare Metal Recovery");
            osLoader.SetString(StringElementType.SystemRoot, @"\Windows");
            osLoader.SetString(StringElementType.OsLoaderPath, @"\windows\system32\winload.exe");
            osLoader.SetBoolean(BooleanElementType.UseLegacyNumLockBehavior, true);
            osLoader.SetBoolean(BooleanElementType.OsDevice, true);
            // Both Device and OsDevice point into boot.obnoria through the ramdisk options object. The
            // OBNORIA image is loaded into RAM and started from there.
            osLoader.SetFileDevice(DeviceElementType.Device, BcdDeviceType.RamDisk, @"\boot\boot.obnoria", ramDiskOptions.Id, BcdDeviceType.Boot, string.Empty, string.Empty);
            osLoader.SetFileDevice(DeviceElementType.OsDevice, BcdDeviceType.RamDisk, @"\boot\boot.obnoria", ramDiskOptions.Id, BcdDeviceType.Boot, string.Empty, string.Empty);

            // Both store kinds reach this line. The disk's store created this object just above,
            // and the system store is expected to already contain it, otherwise OpenObject is
            // relied on to fail.
            var bootManager = store.OpenObject("{9dea862c-5cdd-4e70-acc1-f32b344d4795}");
            // An existing display order is extended, not replaced. For example, a list of A and B
            // becomes A, B and the new loader, so existing boot entries stay listed.
            if (bootManager.IsElementExists((uint)ObjectListElementType.DisplayOrder))
            {
                this.Logger.Debug("Add loader to the display order list");
                var displayOrderElement = bootManager.GetObjectList(ObjectListElementType.DisplayOrder);
                var displayOrderList = new List<string>(displayOrderElement.ObjectIds);
                displayOrderList.Add(osLoader.Id);
                bootManager.SetObjectList(ObjectListElementType.DisplayOrder, displayOrderList.ToArray());
                return;
            }

            this.Logger.Debug("The display order list is empty");
            // With no display order element yet, the new loader becomes the only entry shown.
            bootManager.SetObjectList(ObjectListElementType.DisplayOrder, new[] { osLoader.Id });
        }

        #endregion

        #region Disk Management

        /// <summary>
        /// Copies a single file in PackageToWrite chunks, checking cancellation before each chunk
        /// and reporting progress after it. Cancellation throws out through PerformAction's catch
        /// and leaves a partly written target file.
        /// </summary>
        private void CopyWithProgress(string sourceFileName, string targetFileName)
        {
            var targetDirectory = Path.GetDirectoryName(targetFileName);
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // The target is deleted first because the output stream is opened with CreateNew,
            // which fails if the file already exists.
            if (File.Exists(targetFileName))
            {
                File.Delete(targetFileName);
            }

            var buffer = new byte[PackageToWrite];
            ulong copiedBytes = 0;
            using (var input = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                using (var output = new FileStream(targetFileName, FileMode.CreateNew))
                {
                    var fileSize = input.Length;

                    // For a zero-length source the loop never runs, so only an empty target file
                    // is created and no progress is reported.
                    while (copiedBytes < (ulong)fileSize)
                    {
                        this.CancellationToken.ThrowIfCancellationRequested();

                        // Chunk length is the smaller of the remaining bytes and PackageToWrite.
                        // With 300 KiB left it is 300 KiB, and otherwise it is 1 MiB.
                        var actuallyRead = (ulong)((ulong)(fileSize - (long)copiedBytes) < PackageToWrite ? fileSize - (long)copiedBytes : (long)PackageToWrite);
                        input.Read(buffer, 0, (int)actuallyRead);
                        output.Write(buffer, 0, (int)actuallyRead);

                        copiedBytes += actuallyRead;
                        this._currentProgress += actuallyRead;

                        // The message is rebuilt for every chunk with the current target path, so
                        // the UI shows which file is being copied.
                        var exactMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.CopyingFilePhase, targetFileName);
                        this.NotifyProgressChanged(this._currentProgress, this._totalProgress, exactMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Strips from every partition on the target disk each access path that is non-empty and
        /// does not start with the \\?\ prefix, such as drive letters. Volume GUID paths are left
        /// in place.
        /// </summary>
        private void PrepareTargetDisk()
        {
            this.Logger.Debug("Preparing the target disk {0} for partitioning", ContentRequest.DiskNumber);
            var disk = MsftStorageObjectsProvider.GetDiskByNumber(ContentRequest.DiskNumber);

            var partitions = disk.GetPartitions();
            foreach (var partition in partitions)
            {
                // The filtered paths are collected into a list before any removal, so the loop
                // below does not enumerate AccessPaths while it is being changed.
                var legacyAccessPaths =
                    partition.AccessPaths.Where(ap => !string.IsNullOrEmpty(ap) && !ap.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var legacyAccessPath in legacyAccessPaths)
                {
                    this.Logger.Debug("Removing access path {0} from partition {1} on disk {2}", legacyAccessPath, partition.PartitionNumber, partition.Disk.DiskNumber);
                    partition.RemoveAccessPath(legacyAccessPath);
                }
            }
        }

        /// <summary>
        /// Creates one MBR partition on the target disk and formats its volume with the given
        /// label. FindRasrPartition later takes the first partition on the disk as the copy target.
        /// </summary>
        private void CreatePartitionAndFormat(string partitionLabel)
        {
            this.Logger.Debug("Perform format partition on disk {0}", ContentRequest.DiskNumber);
            var disk = MsftStorageObjectsProvider.GetDiskByNumber(ContentRequest.DiskNumber);

            var resultPartition = disk.CreatePartition(true, PartitionStyle.Mbr, 0, true, true);
            var volume = resultPartition.GetVolume();
            volume.Format(partitionLabel);
        }

        private IMsftPartition FindRasrPartition()
        {
            var disk = MsftStorageObjectsProvider.GetDiskByNumber(ContentRequest.DiskNumber);
            // Takes the first partition of the disk, which after CreatePartitionAndFormat is the
            // one just created. When CreatePartition is off, it is whatever partition is already
            // first.
            var rasrPartition = disk.GetFirstPartition();

            // A disk with no partitions stops installation with a localized error that includes
            // the disk number.
            if (rasrPartition == null)
            {
                var exactMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.RasrPartitionNotFoundError, ContentRequest.DiskNumber);
                throw new InvalidOperationException(exactMessage);
            }

            return rasrPartition;
        }

        #endregion
    }
}
