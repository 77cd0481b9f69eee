/*
 * Each test builds a file version from only a parent number and a parent version, wraps it in
 * DvmBasedVolumeSnapshot, and checks the Status it derives from those two values.
 */
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Whether a volume image of a DVM repository is a base, an incremental, or an incremental whose parent is gone (orphaned).
    /// </summary>
    public class DvmBasedVolumeSnapshotTests
    {
        /// <summary>
        /// The status depends on both inputs: whether ParentNumber is NullVersionNumber, the
        /// disconnected marker or a real number, and whether ParentVersion is loaded. The
        /// snapshot's second constructor argument is null.
        /// </summary>
        private static ImplementationDependentVolumeSnapshotStatus StatusOf(ulong parentNumber, IFileVersion parent)
        {
            var version = new Fake<IFileVersionInternal>()
                .Returns("get_Specification", new FileVersionSpecification { ParentNumber = parentNumber })
                .Returns("get_ParentVersion", parent);
            return new DvmBasedVolumeSnapshot(version.Object, null).Status;
        }

        [Fact]
        public void AVersionWithoutParentIsABase()
        {
            // No parent number and no parent version gives NoPrevious.
            Assert.Equal(ImplementationDependentVolumeSnapshotStatus.NoPrevious, StatusOf(FileVersionSpecification.NullVersionNumber, null));
        }

        [Fact]
        public void AVersionOnALoadedParentIsAnIncremental()
        {
            Assert.Equal(ImplementationDependentVolumeSnapshotStatus.HasPrevious, StatusOf(7, new Fake<IFileVersionInternal>().Object));
        }

        [Fact]
        public void AVersionWhoseParentIsMissingOrDisconnectedIsOrphaned()
        {
            // A parent number with no loaded parent is orphaned; HasFlag is used because the
            // status may carry other flags as well.
            Assert.True(StatusOf(7, null).HasFlag(ImplementationDependentVolumeSnapshotStatus.Orphaned));
            // The disconnected marker makes the image orphaned even when a parent version is
            // present.
            Assert.True(StatusOf(FileVersionSpecification.DisconnectedIncrementalVersionNumber, new Fake<IFileVersionInternal>().Object)
                .HasFlag(ImplementationDependentVolumeSnapshotStatus.Orphaned));
        }
    }
}
