/*
 * Builds a remote connection from its description plus the Guid of the source repository.
 */
using System;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3ERemoteConnectionFactory
    {
        IO3ERemoteConnection Create(O3ERemoteConnectionDescription remoteConnectionDescription, Guid sourceRepositoryId);
    }
}
