using System;
using System.Threading;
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
        /// Makes sure the session still works (it can time out on the server while the connection is kept), logging in again
        /// with the same account when it does not.
        /// </summary>
        void RefreshConnection(CancellationToken cancellationToken);
    }
}
