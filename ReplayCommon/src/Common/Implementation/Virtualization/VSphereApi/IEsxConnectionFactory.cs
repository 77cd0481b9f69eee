using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Creates (not yet logged-in) sessions with the web service of a server.
    /// </summary>
    public interface IEsxConnectionFactory
    {
        EsxConnection Create(IVimServiceFactory vimServiceFactory, string server, int port, TimeSpan timeout);
    }
}
