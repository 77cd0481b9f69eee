using System;

namespace Replay.Core.Implementation
{
    /// <summary>
    /// Names the remote core that an event of the remote cores storage is about.
    /// </summary>
    public class RemoteCoreEventArgs : EventArgs
    {
        public RemoteCoreEventArgs(IRemoteCore core)
        {
            Core = core;
        }

        public IRemoteCore Core { get; private set; }
    }
}
