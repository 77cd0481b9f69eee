/*
 * Creates a disposable observer for a Phantom IO3EServer, which the caller disposes.
 */
using System;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public interface IO3EServerStatusObserverFactory
    {
        IDisposable Create(IO3EServer server);
    }
}
