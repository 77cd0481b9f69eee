using System;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A logged-in session with the web service of an ESXi server or vCenter.
    /// </summary>
    public interface IEsxConnection : IDisposable
    {
        VimService Service { get; }

        ServiceContent ServiceContent { get; }

        bool IsConnected { get; }

        /// <summary>
        /// Makes sure the session is still valid: logs in again with the same login when the server has ended it
        /// (a session times out after the server's idle time).
        /// </summary>
        void RefreshConnection(System.Threading.CancellationToken cancellationToken);
    }
}
