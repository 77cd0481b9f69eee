namespace Replay.Core.Contracts.ReplayEngine
{
    using System;
    using System.Net;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// A connection of a virtual disk driver to the replay engine.
    /// </summary>
    public interface IReplayEngineConnection
    {
        Guid Id { get; }

        IPEndPoint LocalEndpoint { get; }

        IPEndPoint RemoteEndpoint { get; }

        Guid MountedImageAgentId { get; }

        /// <summary>
        /// Gets the volume image the connection has mounted, or null.
        /// </summary>
        IVolumeImage MountedImage { get; }

        bool IsWritableMount { get; }

        MountFlags MountFlags { get; }

        IPrincipal AuthenticatedUser { get; }

        ulong BytesRead { get; }

        ulong BytesWritten { get; }

        void Close();

        /// <summary>
        /// Closes the connection, logging instead of throwing; the task ends when it is closed.
        /// </summary>
        Task SafeClose();
    }
}
