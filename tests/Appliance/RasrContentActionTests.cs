/*
 * Runs RasrContentAction against faked partitions, disks and helpers but a real
 * BootConfigurationService, so the BCD stores it creates and opens are real. CreateAction writes a
 * one-file recovery image under a temp folder. It maps the recovery partition and the USB
 * partition to two subfolders through the helper's mount callback. Each store the action creates
 * or opens is recorded in order in _stores; the asserts read index 0 as the USB key's store and
 * index 1 as the system store. The second test runs two actions in turn to show that an existing
 * system loader fails the second run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi.BootConfiguration;
using Replay.Common.Implementation.WmiApi.BootConfiguration;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Implementation.Appliance;
using Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class RasrContentActionTests : IDisposable
    {
        /// <summary>
        /// The boot manager objects of both stores are opened by this identifier.
        /// </summary>
        private const string BootManagerId = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-rasr-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds stores in the order the action obtains them, which fixes the indexes the asserts
        /// use.
        /// </summary>
        private readonly List<IBcdStore> _stores = new List<IBcdStore>();
        private readonly BootConfigurationService _bootConfiguration = new BootConfigurationService();

        public void Dispose()
        {
            // Every test calls CreateAction, which creates this folder, so it exists by the time
            // Dispose runs.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TheUsbKeyGetsTheRecoveryFilesAndABootableStoreAndTheSystemStoreALoader()
        {
            var result = CreateAction().PerformAction();

            Assert.Equal(VirtualDiskContentActionResultType.Success, result.ResultType);
            // The copy map sends the recovery image to the USB boot folder, so its "image" text
            // must arrive there.
            Assert.Equal("image", File.ReadAllText(Path.Combine(_folder, "usb", "boot", "boot.obnoria")));
            var usbBootManager = (BcdObject)_stores[0].OpenObject(BootManagerId);
            // The USB store's boot manager must list exactly one loader in its display order.
            var usbLoader = Assert.Single(usbBootManager.GetObjectList(ObjectListElementType.DisplayOrder).ObjectIds);
            Assert.Equal("Bare Metal Recovery", ((BcdObject)_stores[0].OpenObject(usbLoader)).GetElement((uint)StringElementType.Description));
            var systemLoaders = ((BcdObject)_stores[1].OpenObject(BootManagerId)).GetObjectList(ObjectListElementType.DisplayOrder).ObjectIds;
            // The system store also gets a single loader, and it must be a different object from
            // the USB loader.
            Assert.NotEqual(usbLoader, Assert.Single(systemLoaders));
        }

        [Fact]
        public void ASecondLoaderInTheSystemStoreFailsTheUsbKeyWithoutRollback()
        {
            // The first run succeeds and leaves a loader in the system store.
            Assert.Equal(VirtualDiskContentActionResultType.Success, CreateAction().PerformAction().ResultType);

            var second = CreateAction().PerformAction();

            // The second run meets that loader and fails. The result type and the exception report
            // it, and the test expects no rollback.
            Assert.Equal(VirtualDiskContentActionResultType.UnexpectedExitProtected, second.ResultType);
            Assert.IsType<InvalidOperationException>(second.ErrorException);
        }

        private RasrContentAction CreateAction()
        {
            var recovery = new Fake<IMsftPartition>().Object;
            var usb = new Fake<IMsftPartition>().Object;
            // The recovery image is a small text file, so the copy can be checked by its content.
            var source = Path.Combine(_folder, "recovery", "boot.obnoria");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(source, "image");
            // PerformPartitionActionWithMountPoint calls the passed action with the recovery
            // subfolder when it gets the recovery fake by reference, and with the usb subfolder
            // for any other partition.
            var helper = new Fake<IRasrContentHelper>()
                .Returns("FindRecoveryPartition", recovery)
                .On("PerformPartitionActionWithMountPoint", a =>
                {
                    ((Action<string>)a[1])(a[0] == recovery ? Path.Combine(_folder, "recovery") : Path.Combine(_folder, "usb"));
                    // After running the callback, the fake returns null as the method's result.
                    return null;
                })
                .Returns("CalculateContentToCopy", new Dictionary<string, string> { { source, Path.Combine(_folder, "usb", "boot", "boot.obnoria") } })
                .Returns("CalculateSizeToCopy", 5UL);
            // Any disk number, 3 in the request below, resolves to a disk whose first partition is
            // the USB fake.
            var disks = new Fake<IMsftStorageObjectsProvider>().Returns("GetDiskByNumber", new Fake<IMsftDisk>().Returns("GetFirstPartition", usb).Object);
            // Store creation and opening pass through to the real service, and Keep records each
            // result.
            var bcd = new Fake<IBootConfigurationService>()
                .On("CreateStore", a => Keep(_bootConfiguration.CreateStore((string)a[0], (bool)a[1])))
                .On("OpenSystemStore", a => Keep(_bootConfiguration.OpenSystemStore()));
            var action = new RasrContentAction(
                new Fake<IApplianceProvisioningVolumeConfigurationManager>().Object,
                disks.Object,
                new Fake<IWin32>().Returns("GetVolumeDeviceNameForPartition", @"\Device\HarddiskVolume9").Object,
                bcd.Object,
                helper.Object,
                new Fake<IMsftStorageMetadataService>().Object,
                CancellationToken.None,
                null)
            {
                ContentRequest = new InstallUsbKeyContentRequest
                {
                    DiskNumber = 3,
                    ContentParameters = new RasrContentParameters { IsRasrUsbKey = true, IncludeLoaderInSystemConfiguration = true, PartitionLabel = "RASR" }
                }
            };
            // The request targets disk 3 as a RASR USB key and also asks for a loader in the
            // system configuration.
            return action;
        }

        /// <summary>
        /// Records the store and hands it back unchanged, so the action works on the same object
        /// the test inspects.
        /// </summary>
        private IBcdStore Keep(IBcdStore store)
        {
            _stores.Add(store);
            return store;
        }
    }
}
