using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// An open virtual disk of the virtual disk library; disposing it closes the disk.
    /// </summary>
    public interface IVddkDiskHandle : IDisposable
    {
        /// <summary>
        /// The native handle; zero once the disk is closed.
        /// </summary>
        IntPtr RawHandle { get; }

        /// <summary>
        /// The name of the file the disk was opened from.
        /// </summary>
        string FileName { get; }
    }
}
