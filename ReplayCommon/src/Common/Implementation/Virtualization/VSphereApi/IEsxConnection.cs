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
    }
}
