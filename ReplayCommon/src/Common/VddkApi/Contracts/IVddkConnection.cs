using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// A connection of the virtual disk library to a server (or to local disks); disposing it disconnects.
    /// </summary>
    public interface IVddkConnection : IDisposable
    {
        /// <summary>
        /// The native handle; zero once the connection is closed.
        /// </summary>
        IntPtr RawHandle { get; }

        /// <summary>
        /// The API that made this connection, through which its disks are opened.
        /// </summary>
        IVddkApi VddkApi { get; }

        /// <summary>
        /// True for a connection to local disks (no server name).
        /// </summary>
        bool IsLocal { get; }
    }
}
