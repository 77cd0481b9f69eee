/*
 * Adds to IVolumeImageReplicationSessionBase the steps of an O3E direct volume image session:
 * swapping negotiation data through streams, setting the snapshot's individual bitmap and file
 * scid, and reading back the remote snapshot file info and the repository connection description.
 */
using System;
using Replay.Core.Implementation.Replication;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Logging;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation
{
    public interface IO3EDirectVolumeImageReplicationSession : IVolumeImageReplicationSessionBase
    {
        /// <summary>
        /// Takes two streams, one holding the request from the master and one that receives the
        /// slave's response, so no answer is returned.
        /// </summary>
        void O3EDirectNegotiateData(Stream requestFromMaster, Stream responseFromSlave);
        void SetSnapshotIndividualBitmap(Stream bitmap);
        void SetSnapshotFileScid(ulong scid);
        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo();
        O3ERemoteConnectionDescription GetRepositoryConnectionDescription();

    }
}
