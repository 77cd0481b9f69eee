/*
 * Describes one socket connection by its Guid, its socket, its local and remote endpoints, and the
 * server type it serves.
 */
using System;
using Replay.Common.Contracts.Sockets;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3EConnection : IDisposable
    {
        Guid Id { get; }
        ISocket Socket { get; }
        SerializableIpEndPoint LocalEndPoint { get; }
        SerializableIpEndPoint RemoteEndPoint { get; }
        O3EServerType ServerType { get; }
    }
}
