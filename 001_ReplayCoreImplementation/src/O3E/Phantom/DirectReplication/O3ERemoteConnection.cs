using System;
using Replay.Common.O3E.Phantom.Contracts.Storage;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// The O3E session, storage group and device opened on the remote side of a direct replication; disposing closes
    /// them in reverse order.
    /// </summary>
    public sealed class O3ERemoteConnection : IO3ERemoteConnection
    {
        private bool _disposed;

        public O3ERemoteConnection(IO3ESession session, IO3EStorageGroup storageGroup, IO3EDevice device)
        {
            ConnectionDetails = Tuple.Create(session, storageGroup, device);
        }

        public Tuple<IO3ESession, IO3EStorageGroup, IO3EDevice> ConnectionDetails { get; private set; }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            if (ConnectionDetails.Item3 != null)
                ConnectionDetails.Item3.Dispose();
            if (ConnectionDetails.Item2 != null)
                ConnectionDetails.Item2.Dispose();
            if (ConnectionDetails.Item1 != null)
                ConnectionDetails.Item1.Dispose();
        }
    }
}
