using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.Configuring
{
    /// <summary>
    /// The settings of the connections to ESXi servers and vCenters.
    /// </summary>
    public interface IEsxConnectionConfigurationService
    {
        /// <summary>
        /// How long a call of the web service may take before it fails.
        /// </summary>
        TimeSpan RequestTimeout { get; }

        /// <summary>
        /// How long an unused connection is kept.
        /// </summary>
        TimeSpan ConnectionLifetime { get; }
    }
}
