/*
 * A disposable connection whose details pair a session with a storage group and a device.
 */
using System;
using Replay.Common.O3E.Phantom.Contracts.Storage;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3ERemoteConnection : IDisposable
    {
        Tuple<IO3ESession, IO3EStorageGroup, IO3EDevice> ConnectionDetails { get; }
    }
}
