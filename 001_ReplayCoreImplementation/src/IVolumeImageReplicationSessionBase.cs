/*
 * Contract shared by every kind of replication session: a session is known by Id and the request
 * that started it, is set up by Initialize, and exposes LastActivity, IsCompleting and a Timeout
 * call. It ends through Complete, which commits or drops the work and returns an IVolumeImage.
 * Being IDisposable, it must be disposed by its owner.
 */
using System;
using Replay.Core.Implementation.Replication;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Core.Contracts.O3E.Phantom;
using System.IO;
using System.Runtime.CompilerServices;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.UniqueCollections;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation
{
    public interface IVolumeImageReplicationSessionBase : IDisposable
    {
        Guid Id { get; }
        StartVolumeImageReplicationSessionRequest Request { get; }
        DateTime LastActivity { get; }
        bool IsCompleting { get; }
        void Initialize();
        void Timeout();
        IVolumeImage Complete(bool commit);
        /// <summary>
        /// Writes the transferred blocks into the stream the caller passes and keeps owning.
        /// </summary>
        void GetVolumeImageTransferredBlocks(Stream blocks);

    }
}
