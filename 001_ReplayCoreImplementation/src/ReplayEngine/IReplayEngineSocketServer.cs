/*
 * Extends ISocketServer with a single query that enumerates the replay engine connections the
 * server currently holds.
 */
namespace Replay.Core.Implementation.ReplayEngine
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Common.Contracts.Sockets;
    using Replay.Core.Contracts.ReplayEngine;

    public interface IReplayEngineSocketServer : ISocketServer
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's not appropriate")]
        IEnumerable<IReplayEngineConnection> GetCurrentReplayEngineConnections();
    }
}
