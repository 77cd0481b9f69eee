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

        bool ShuttingDown { get; }

        /// <summary>
        /// The services whose initialization failed, by name, with their failures.
        /// </summary>
        IDictionary<string, Exception> ServicesFailedToInitialize { get; }

        void RetryToStartFailedServices();
    }
}
