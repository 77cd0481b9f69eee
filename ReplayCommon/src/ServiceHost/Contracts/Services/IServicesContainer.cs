using System;
using System.Collections.Generic;
using System.Threading;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// The services the host started, and the state of the host.
    /// </summary>
    public interface IServicesContainer
    {
        /// <summary>
        /// Cancelled when the host begins to shut down.
        /// </summary>
        CancellationToken ShutdownCancellationToken { get; }

        /// <summary>
        /// Raised once when the host begins to shut down (before its services are stopped).
        /// </summary>
        event EventHandler ShuttingDown;

        /// <summary>
        /// The services whose initialization failed, by name, with their failures.
        /// </summary>
        IDictionary<string, Exception> ServicesFailedToInitialize { get; }

        void RetryToStartFailedServices();
    }
}
