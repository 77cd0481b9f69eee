/*
 * Defines the replicator that works on session objects rather than Guid ids. It creates classic or
 * O3E direct volume image sessions from a request and a replication mode, and negotiates and
 * transfers missing records through streams. It ends sessions given as
 * IVolumeImageReplicationSessionBase. For O3E direct sessions, it sets the individual bitmap and
 * file scid and reads the snapshot file info and the repository connection description.
 */
namespace Replay.Core.Implementation.Replication.VolumeImage
{
    using System.IO;
    using Contracts.O3E.Phantom;
    using Contracts.Replication;
    using Core.Contracts.Replication.VolumeImage;

    public interface IRemoteVolumeImagesReplicator
    {
        void NegotiateMissingRecords(
            IVolumeImageReplicationSession session,
            Stream recordsOnMaster,
            Stream missingRecordsOnSlave);

        void TransferMissingRecords(IVolumeImageReplicationSession session, Stream missingRawRecords);

        /// <summary>
        /// Both creators take a ReplicationMode as well as the request, whereas the transfer job's
        /// Start methods take only the request.
        /// </summary>
        IVolumeImageReplicationSession CreateNew(StartVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode);

        IO3EDirectVolumeImageReplicationSession CreateNewO3EDirect(StartO3EDirectVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode);

        void EndVolumeImageReplicationSession(IVolumeImageReplicationSessionBase session, bool commit);

        void O3EDirectNegotiateData(
            IO3EDirectVolumeImageReplicationSession session,
            Stream requestFromMaster,
            Stream responseFromSlave);

        void SetSnapshotIndividualBitmap(IO3EDirectVolumeImageReplicationSession session, Stream bitmap);

        void SetSnapshotFileScid(IO3EDirectVolumeImageReplicationSession session, ulong scid);

        Contracts.Replication.O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(IO3EDirectVolumeImageReplicationSession session);

        Contracts.O3E.Phantom.O3ERemoteConnectionDescription GetRepositoryConnectionDescription(IO3EDirectVolumeImageReplicationSession session);
    }
}
