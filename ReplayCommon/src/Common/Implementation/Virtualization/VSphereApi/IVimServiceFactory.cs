using System;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Creates the client of the vSphere web service of one server.
    /// </summary>
    public interface IVimServiceFactory
    {
        /// <summary>
        /// A client of "https://server:port/sdk" (port 443 when none is given) whose calls time out after the timeout.
        /// </summary>
        VimService Create(string server, int port, TimeSpan timeout);
    }
}
