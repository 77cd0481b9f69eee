// Stand-in for the writer of the agent's core callback settings into the offline registry of an exported Windows
// (through Windows' offline registry library, offreg.dll), which can't be had here: writing is refused
// (NotSupportedException); the exporter logs it and the export goes on without failover/failback settings.
namespace Replay.Common.Implementation.CoreCallback
{
    using System;
    using Replay.Agent.Contracts.CoreCallback;
    using Replay.Common.Contracts.CoreCallback;
    using Replay.Common.Contracts.Metadata.System;

    public class CoreCallbackConfigurationWriter : ICoreCallbackConfigurationWriter
    {
        public void WriteConfiguration(string mountPoint, CoreCallbackServiceConfiguration configuration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath)
        {
            throw new NotSupportedException("Cannot write the core callback settings into the registry of the exported system at '" + mountPoint + "': offline registry editing is not available on this Core.");
        }
    }
}
