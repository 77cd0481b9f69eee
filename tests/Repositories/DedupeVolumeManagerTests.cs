/*
 * Tests DedupeVolumeManager on file systems made under a per-instance temp folder, which Dispose
 * deletes. CreateAndMount creates a file system there and mounts a volume over it with four
 * concurrent operations, and five of the seven tests start from it. Those tests then work on the
 * volume's recovery point file system, remount the volume or read from it. Each test disposes its
 * manager in a using block before the folder is removed.
 */
using System;
using System.IO;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Xunit;
using DedupeVolumeManager = Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager;

namespace Replay.Core.Tests.Repositories
{
    public class DedupeVolumeManagerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p3-dvm-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void RpfsFileKeepsTheSpecificationWrittenIntoAMountedVolume()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var volume = CreateAndMount(manager);
                // Numbers, a string and an entry in the MergedEpochNumbers list are set, so the
                // round trip covers scalars, text and a collection.
                var specification = new FileVersionSpecification { VersionSize = 12345, TotalCapacity = 1 << 20, EncryptionKeyId = "key", IndexRpfsFileId = 7 };
                specification.MergedEpochNumbers.Add(3);

                ulong id;
                // The file is closed before it is opened again by Id, so the read goes through a
                // fresh handle.
                using (var file = volume.RecoveryPointFileSystem.Create(0))
                {
                    id = file.Id;
                    file.WriteDataContract(specification);
                }

                using (var file = volume.RecoveryPointFileSystem.Open(id))
                {
                    var read = file.ReadDataContract<FileVersionSpecification>(false);
                    Assert.Equal(12345UL, read.VersionSize);
                    Assert.Equal("key", read.EncryptionKeyId);
                    Assert.Equal(7UL, read.IndexRpfsFileId);
                    Assert.Contains(3U, read.MergedEpochNumbers);
                }
            }
        }

        [Fact]
        public void ReadingAnEmptyRpfsFileAsADataContractFails()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var volume = CreateAndMount(manager);
                ulong id;
                // Created and closed without writing, so the file is empty.
                using (var file = volume.RecoveryPointFileSystem.Create(0))
                {
                    id = file.Id;
                }

                using (var file = volume.RecoveryPointFileSystem.Open(id))
                {
                    // An empty file holds no data contract, which must give InvalidDataException.
                    Assert.Throws<InvalidDataException>(() => file.ReadDataContract<FileVersionSpecification>(false));
                }
            }
        }

        [Fact]
        public void ADeletedRpfsFileCannotBeOpenedAgain()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var volume = CreateAndMount(manager);
                ulong id;
                using (var file = volume.RecoveryPointFileSystem.Create(0))
                {
                    id = file.Id;
                }

                volume.RecoveryPointFileSystem.DeleteFile(id);

                // Open must throw; Dispose would only close a handle if it did not.
                Assert.ThrowsAny<Exception>(() => volume.RecoveryPointFileSystem.Open(id).Dispose());
            }
        }

        [Fact]
        public void MountingAVolumeWhoseFileSystemWasNeverCreatedFails()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var repositoryId = Guid.NewGuid();
                // CreateFileSystem was never called for these paths under "missing", so the mount
                // must fail.
                var descriptor = new VolumeDescriptor { RepositoryId = repositoryId, VolumeId = 2, MaxConcurrentOperations = 4 };
                descriptor.FileSystems.Add(new FileSystemDescriptor
                {
                    FileSystemDeviceId = 1,
                    DataPath = Path.Combine(_root, "missing", "data"),
                    MetadataPath = Path.Combine(_root, "missing", "metadata"),
                    RepositoryId = repositoryId
                });

                Assert.ThrowsAny<Exception>(() => manager.Mount(descriptor));
            }
        }

        [Fact]
        public void AFileSystemIsNotCreatedOverAnotherWithoutOverwrite()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var repositoryId = Guid.NewGuid();
                var fileSystem = new FileSystemDescriptor
                {
                    FileSystemDeviceId = 1,
                    DataPath = Path.Combine(_root, "data"),
                    MetadataPath = Path.Combine(_root, "metadata"),
                    RepositoryId = repositoryId
                };
                // Every CreateFileSystem call here passes the same arguments except the last flag.
                // False must refuse an existing file system; true lets it be created again.
                manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", false);

                Assert.Throws<DedupeVolumeManagerException>(
                    () => manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", false));

                // With the last argument true the same descriptor is accepted, and the file system
                // still exists afterwards.
                manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", true);
                Assert.True(manager.FileSystemExists(fileSystem));
            }
        }

        [Fact]
        public void MountingAMountedVolumeAgainGivesTheSameVolume()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var volume = CreateAndMount(manager);

                // Mounting an already mounted descriptor returns the existing volume object, which
                // stays mounted.
                Assert.Same(volume, manager.Mount(volume.Descriptor));
                Assert.True(volume.IsMounted);
            }
        }

        [Fact]
        public void AReadThatTheEngineRefusesAtOnceGivesBackItsOperationSlot()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var volume = (DedupeVolume)CreateAndMount(manager);
                // The engine's volume is unmounted beneath the still-mounted DedupeVolume, so the
                // engine refuses the read at once.
                volume.NativeDedupeVolume.Unmount();

                Assert.Throws<DedupeVolumeManagerException>(() => volume.ReadRecords(new byte[8192], new ulong[1], 8192, 1, null));
                // OperationLockCount back at 4, the descriptor's MaxConcurrentOperations, shows
                // the slot taken for the refused read was given back.
                Assert.Equal(4u, volume.OperationLockCount);
            }
        }

        /// <summary>
        /// Creates the file system with the last flag false at fixed data and metadata paths under
        /// _root and checks it exists. It then mounts volume 1 over it with four concurrent
        /// operations.
        /// </summary>
        private IDedupeVolume CreateAndMount(DedupeVolumeManager manager)
        {
            var repositoryId = Guid.NewGuid();
            var fileSystem = new FileSystemDescriptor
            {
                FileSystemDeviceId = 1,
                DataPath = Path.Combine(_root, "data"),
                MetadataPath = Path.Combine(_root, "metadata"),
                RepositoryId = repositoryId
            };
            manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", false);
            Assert.True(manager.FileSystemExists(fileSystem));

            var descriptor = new VolumeDescriptor { RepositoryId = repositoryId, VolumeId = 1, MaxConcurrentOperations = 4 };
            descriptor.FileSystems.Add(fileSystem);
            return manager.Mount(descriptor);
        }
    }
}
