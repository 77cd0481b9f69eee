/*
 * Creates an IRemoteSlaveCore either from its address, a cache lifetime and a wasRequested flag,
 * or from a saved RemoteSlaveCoreConfiguration. The lifetime can later be changed through
 * ChangeCacheLifetime.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteSlaveCoreFactory
    {
        IRemoteSlaveCore Create(Uri uri, TimeSpan cacheLifetime, bool wasRequested);
        IRemoteSlaveCore Create(RemoteSlaveCoreConfiguration remoteSlaveCoreConfiguration);

    }
}
