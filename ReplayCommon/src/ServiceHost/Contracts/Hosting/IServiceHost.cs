using System;

namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// The program that hosts the services and serves their contracts.
    /// </summary>
    public interface IServiceHost
    {
        ServiceHostConfiguration Configuration { get; }

        /// <summary>
        /// The address below which the services' contracts are served.
        /// </summary>
        Uri ServiceBaseUri { get; }
    }
}
