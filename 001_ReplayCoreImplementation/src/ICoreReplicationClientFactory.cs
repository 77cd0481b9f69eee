/*
 * Builds an ICoreReplicationClient for the core at a given address, either with no credentials or
 * with the BaseCredentials to present to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface ICoreReplicationClientFactory
    {
        ICoreReplicationClient Create(Uri uri);
        ICoreReplicationClient Create(Uri uri, BaseCredentials credentials);

    }
}
