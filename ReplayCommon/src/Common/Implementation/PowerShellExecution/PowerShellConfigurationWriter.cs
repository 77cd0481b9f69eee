// Stand-in for the writer of the agent's PowerShell settings into the offline registry of an exported Windows
// (through Windows' offline registry library, offreg.dll), which can't be had here: writing is refused
// (NotSupportedException); the exporter logs it and the export goes on without them.
namespace Replay.Common.Implementation.PowerShellExecution
{
    using System;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.PowerShellExecution;

    public class PowerShellConfigurationWriter : IPowerShellConfigurationWriter
    {
        public void WriteConfiguration(string mountPoint, PowerShellConfiguration configuration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath)
        {
            throw new NotSupportedException("Cannot write the PowerShell settings into the registry of the exported system at '" + mountPoint + "': offline registry editing is not available on this Core.");
        }
    }
}
