/*
 * Tests the Windows path accessibility validator, built from real mount-point, IO and
 * network-share services against the local machine. A temp path must pass. A relative path on no
 * volume and an empty path must each throw.
 */
using System;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Implementation.Utilities.Storage;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class PathAccessibilityValidatorTests
    {
        private static IPathAccessibilityValidator CreateValidator()
        {
            return new PathAccessibilityValidatorFactory(new MountPointSelectorService(), new IOFacade(), new NetworkShareMapper())
                .CreateWindowsValidator(null, null, false);
        }

        [Fact]
        public void APathOnAMountedVolumeIsAccessible()
        {
            // This test passes simply by not throwing, since the validation returns nothing.
            CreateValidator().ValidatePathIsAccessible(System.IO.Path.GetTempPath(), false);
        }

        [Fact]
        public void APathOnNoVolumeOrNoPathIsRefused()
        {
            var validator = CreateValidator();
            Assert.Throws<VolumeOrMountPointNotFoundException>(() => validator.ValidatePathIsAccessible("relative-nowhere", false));
            // An empty path throws ArgumentNullException before any volume lookup error can be
            // raised.
            Assert.Throws<ArgumentNullException>(() => validator.ValidatePathIsAccessible(string.Empty, false));
        }
    }
}
