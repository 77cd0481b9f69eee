/*
 * Checks how a local mount built over a faked driver mount reports its presentation type and its
 * display name. TypeOf gives the driver mount an empty mount point and only the chosen flags, then
 * reads MountType back. The second test compares an empty mount point with a root path.
 */
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Implementation.Mounts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class LocalMountTests
    {
        private static MountType TypeOf(MountFlags flags)
        {
            var mount = new Fake<IVirtualDiskDriverMount>()
                .Returns("get_MountPoint", string.Empty)
                .Returns("get_Flags", flags);
            return new LocalMount(mount.Object, null, null, null).MountType;
        }

        [Fact]
        public void DriverFlagsTellHowTheVolumeIsPresented()
        {
            // A folder flag wins over the classic-mount flag. Classic without folder gives a drive
            // letter, and neither flag gives a plain mount point; read-only or writable does not
            // change the result.
            Assert.Equal(MountType.Folder, TypeOf(MountFlags.IsEuFolder | MountFlags.IsClassicMount | MountFlags.ReadOnly));
            Assert.Equal(MountType.DriveLetter, TypeOf(MountFlags.IsClassicMount | MountFlags.Writable));
            Assert.Equal(MountType.MountPoint, TypeOf(MountFlags.ReadOnly));
        }

        [Fact]
        public void DeletedMountPointIsShownAsSuch()
        {
            var deleted = new Fake<IVirtualDiskDriverMount>().Returns("get_MountPoint", string.Empty);
            var root = new Fake<IVirtualDiskDriverMount>().Returns("get_MountPoint", "/");

            // The localized deleted text is first checked to be non-empty, so the next equality
            // cannot pass by comparing two empty values.
            Assert.False(string.IsNullOrEmpty(MountsLocalization.MountIsDeleted));
            Assert.Equal(MountsLocalization.MountIsDeleted, new LocalMount(deleted.Object, null, null, null).MountedVolumeDisplayName);
            // A non-empty mount point is shown as it stands.
            Assert.Equal("/", new LocalMount(root.Object, null, null, null).MountedVolumeDisplayName);
        }
    }
}
