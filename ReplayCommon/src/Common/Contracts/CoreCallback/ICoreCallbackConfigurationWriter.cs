using Replay.Agent.Contracts.CoreCallback;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.CoreCallback
{
    /// <summary>
    /// Writes into the offline registry of an exported Windows machine how its agent calls the Core back (failover
    /// and failback of a virtual standby).
    /// </summary>
    public interface ICoreCallbackConfigurationWriter
    {
        void WriteConfiguration(string mountPoint, CoreCallbackServiceConfiguration configuration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath);
    }
}
