using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Writes the PowerShell settings of the agent into the offline registry of an exported Windows machine.
    /// </summary>
    public interface IPowerShellConfigurationWriter
    {
        void WriteConfiguration(string mountPoint, PowerShellConfiguration configuration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath);
    }
}
