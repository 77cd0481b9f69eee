/*
 * Defines a remote replication child job that manages volume image sessions keyed by Guid. The two
 * Start methods, classic and O3E direct, return the session id, and every other method here takes
 * that id. Sessions end through EndVolumeImageReplicationSession, or through
 * StartEndingVolumeImageReplicationSession together with PokeVolumeImageCommittingProcess.
 * Completed volume images are exposed as a collection.
 */
namespace Replay.Core.Implementation.Replication.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Core.Contracts.BackgroundJobs;
    using Contracts.Replication.VolumeImage;
    using Contracts.RecoveryPoints;

    public interface IRemoteReplicationTransferJob : IChildBackgroundJob
    {
        IEnumerable<IVolumeImage> CompletedVolumeImages { get; }

        Guid StartNewVolumeImageReplicationSession(StartVolumeImageReplicationSessionRequest request);

        Guid StartNewO3EDirectVolumeImageReplicationSession(StartO3EDirectVolumeImageReplicationSessionRequest request);

        /// <summary>
        /// Streams carry the records on the master and the records missing on the slave;
        /// TransferMissingRecords takes a separate stream of raw records.
        /// </summary>
        void NegotiateMissingRecords(Guid sessionId, Stream recordsOnMaster, Stream missingRecordsOnSlave);

        void TransferMissingRecords(Guid sessionId, Stream missingRawRecords);

        /// <summary>
        /// Both ending methods take the same commit flag; PokeVolumeImageCommittingProcess returns
        /// a bool for the session's committing process.
        /// </summary>
        void EndVolumeImageReplicationSession(Guid sessionId, bool commit);

        void StartEndingVolumeImageReplicationSession(Guid sessionId, bool commit);

        bool PokeVolumeImageCommittingProcess(Guid sessionId);

        void O3EDirectNegotiateData(Guid sessionId, Stream requestFromMaster, Stream responseFromSlave);

        void SetSnapshotIndividualBitmap(Guid sessionId, Stream bitmap);

        void SetSnapshotFileScid(Guid sessionId, ulong scid);

        Contracts.Replication.O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid sessionId);

        Core.Contracts.O3E.Phantom.O3ERemoteConnectionDescription GetRepositoryConnectionDescription(Guid sessionId);
    }
}
