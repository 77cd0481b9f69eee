namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System.IO;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;

    /// <summary>
    /// A volume image that the O3E server of the source Core replicates into this repository (direct replication):
    /// the Core only gives the data file to fill and takes the bitmap and scid the source reports.
    /// </summary>
    public class O3EOnlyDirectVolumeSnapshotRawBuilder : O3EBasedVolumeSnapshotBuilderBase, IO3EOnlyDirectVolumeSnapshotRawBuilder
    {
        public O3EOnlyDirectVolumeSnapshotRawBuilder(IO3EDirectVolumeSnapshotBuilder volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        private IO3EDirectVolumeSnapshotBuilder DirectBuilder
        {
            get { return (IO3EDirectVolumeSnapshotBuilder)Builder; }
        }

        public void SetSnapshotIndividualBitmap(Stream bitmap)
        {
            DirectBuilder.SetSnapshotIndividualBitmap(bitmap);
        }

        public void SetSnapshotFileScid(ulong scid)
        {
            DirectBuilder.SetSnapshotFileScid(scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo()
        {
            return DirectBuilder.GetRemoteSnapshotFileInfo();
        }
    }
}
