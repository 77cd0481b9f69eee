/*
 * Covers two cloud storage pieces with no storage service running. StorageServiceClientFactory is
 * pointed at a loopback port where nothing listens, and it must refuse to create both client kinds
 * with InvalidOperationException while still reporting the address. CloudVolumeSnapshot is built
 * from a VolumeImageDto and a client that answers by file name. These tests check how its
 * individual bitmap takes in writes kept in a separate writable file, and that an encrypted
 * snapshot is not mounted without its passphrase.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Metadata;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Cloud.DRaaS.Common.StorageService.Client;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Implementation.Cloud;
using Replay.Core.Implementation.CloudStorage;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudStorageTests
    {
        [Fact]
        public void StorageClientIsRefusedWhenTheStorageServiceDoesNotAnswer()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped right
            // away, so nothing answers on that port afterwards.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var applicationId = new Fake<IApplicationIdService>().On("get_CoreId", a => Guid.NewGuid());
            // The reported address uses that closed port, so the factory's connection attempt gets
            // no answer.
            var information = new Fake<IDRaaSInformationProvider>().On("GetDRaaSAddress", a => "http://127.0.0.1:" + port);
            var factory = new StorageServiceClientFactory(applicationId.Object, information.Object, new MemoryAllocator());

            var error = Assert.Throws<InvalidOperationException>(() => factory.Create());
            Assert.Contains("storage service", error.Message);
            Assert.Throws<InvalidOperationException>(() => factory.CreateReplicationClient());
            // ServiceAddress still holds the address from IDRaaSInformationProvider after the
            // failed attempts.
            Assert.Equal("http://127.0.0.1:" + port, factory.ServiceAddress);
        }

        [Fact]
        public void IndividualBitmapTakesTheWritesMadeOverTheSnapshotOnlyWhenAsked()
        {
            // Both bitmaps have 16 blocks of 8192 bytes; the snapshot's own bitmap has block 1 set
            // and the bitmap of writes over it has block 5 set.
            var own = new SparseBitmap(16, 8192);
            own.SetAt(1, true);
            var writes = new SparseBitmap(16, 8192);
            writes.SetAt(5, true);
            // The client names a writable file by appending ".writable", reports that only
            // snap.writable exists, and returns a copy of own for "snap" and a copy of writes for
            // any other name.
            var client = new Fake<IStorageServiceClient>()
                .On("GetWritableFileName", a => (string)a[0] + ".writable")
                .On("FileExist", a => (string)a[0] == "snap.writable")
                .On("GetFileIndividualBitmap", a => (string)a[0] == "snap" ? Copy(own) : Copy(writes));
            var clientFactory = new Fake<IStorageServiceClientFactory>().On("Create", a => client.Object);
            var dto = new VolumeImageDto { VolumeImageId = "vi", SnapshotFileName = "snap", EpochNumber = 3, PreviousEpochNumber = 2 };

            var snapshot = new CloudVolumeSnapshot(new Fake<ICloudRecoveryPoint>().Object, dto, clientFactory.Object,
                new Fake<ICloudChannelFactory<ICustomMetadataService>>().Object);

            // Without writes the result has the single bit of block 1; with writes it holds blocks
            // 1 and 5.
            var withoutWrites = snapshot.GetIndividualBitmap(false);
            var withWrites = snapshot.GetIndividualBitmap(true);

            Assert.Equal(1UL, withoutWrites.CountSetBits());
            Assert.True(withWrites.GetAt(1));
            Assert.True(withWrites.GetAt(5));
            Assert.True(snapshot.HasWritable);
            // With these dto values the snapshot reports CreatedForwardIncremental and refuses a
            // raw read-only mount with NotSupportedException.
            Assert.Equal(Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.ImplementationDependentVolumeSnapshotStatus.CreatedForwardIncremental, snapshot.Status);
            Assert.Throws<NotSupportedException>(() => snapshot.MountReadOnlyRaw());
        }

        [Fact]
        public void EncryptedSnapshotIsNotMountedWithoutItsPassphrase()
        {
            // EncryptionSecretKeyId is set but no passphrase is given, so both the read-only and
            // the writable mount throw InvalidOperationException.
            var dto = new VolumeImageDto { VolumeImageId = "vi", SnapshotFileName = "snap", EncryptionSecretKeyId = "key-1" };
            var snapshot = new CloudVolumeSnapshot(new Fake<ICloudRecoveryPoint>().Object, dto,
                new Fake<IStorageServiceClientFactory>().Object, new Fake<ICloudChannelFactory<ICustomMetadataService>>().Object);

            Assert.Throws<InvalidOperationException>(() => snapshot.MountReadOnly(false));
            Assert.Throws<InvalidOperationException>(() => snapshot.MountWritable());
        }

        /// <summary>
        /// Copy builds a new SparseBitmap with the same count and block size and merges the source
        /// into it, so each call gets its own bitmap. A merge the snapshot makes into a returned
        /// bitmap therefore cannot change own or writes for the next call.
        /// </summary>
        private static IBitmap Copy(IBitmap bitmap)
        {
            var copy = new SparseBitmap(bitmap.Count, bitmap.BlockSize);
            copy.Merge(bitmap);
            return copy;
        }
    }
}
