/*
 * Tests CheckJobHelper's mapping of a database file path to a volume image of a recovery point,
 * and to a path relative to that volume's mount point. The helper is built without dependencies.
 * Each image is a fake that returns a header whose metadata holds a single volume with the given
 * mount points.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.DatabaseChecks;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class CheckJobHelperTests
    {
        private static IVolumeImage Image(string guidName, params string[] mountPoints)
        {
            // The first mount point is used as the volume's display name, or the GUID name if
            // there is none.
            var name = new VolumeName(guidName, mountPoints.Length > 0 ? mountPoints[0] : guidName);
            var metadata = new AgentMetadata();
            metadata.Volumes.Add(new Volume { Name = name, DisplayName = name.DisplayName, MountPoints = new List<string>(mountPoints) });
            var header = new VolumeImageHeader { Name = name, Metadata = metadata };
            return new Fake<IVolumeImage>().Returns("ReadHeader", header).Returns("get_VolumeName", name).Object;
        }

        private static CheckJobHelper CreateHelper()
        {
            // The two dependencies are null because these lookups do not use them; the last
            // argument returns the name "job".
            return new CheckJobHelper(null, null, x => "job");
        }

        [Fact]
        public void DatabaseFileIsFoundOnTheInnermostMountedVolume()
        {
            var system = Image(@"\\?\Volume{1}\", @"C:\");
            var data = Image(@"\\?\Volume{2}\", @"C:\Mnt\Data\");
            var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new List<IVolumeImage> { system, data }).Object;
            var helper = CreateHelper();

            // C:\Mnt\Data\db.mdf lies under both C:\ and C:\Mnt\Data\; the longer mount point
            // wins.
            Assert.Same(data, helper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, @"C:\Mnt\Data\db.mdf", null));
            // The match ignores case, and an empty VolumeName does not override a path that
            // matches.
            Assert.Same(system, helper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, @"c:\Logs\db.ldf", new VolumeName()));
            // No mount point matches E:\ and no volume name is given, so the result is null.
            Assert.Null(helper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, @"E:\db.mdf", null));
            // When no path matches, the given volume name is used to pick the image.
            Assert.Same(system, helper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, @"E:\db.mdf", new VolumeName(@"\\?\Volume{1}\")));
        }

        [Fact]
        public void PathOnTheVolumeIsTakenRelativeToItsMountPoint()
        {
            var data = Image(@"\\?\Volume{2}\", @"D:\", @"D:\Mnt\Logs\");
            var helper = CreateHelper();

            // Repeated backslashes are collapsed: D:\\Data\\\db.mdf under D:\ becomes Data\db.mdf.
            Assert.Equal(@"Data\db.mdf", helper.GetRelativePathFromPathVolumeImage(data, @"D:\\Data\\\db.mdf"));
            // The second mount point also counts and is matched regardless of case.
            Assert.Equal("db.ldf", helper.GetRelativePathFromPathVolumeImage(data, @"d:\mnt\logs\db.ldf"));
            // A path under none of the mount points gives an empty string, not null.
            Assert.Equal(string.Empty, helper.GetRelativePathFromPathVolumeImage(data, @"E:\db.mdf"));
        }
    }
}
