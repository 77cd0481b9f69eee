/*
 * VMware Workstation CPU settings check: the virtual CPU limit is set from the target Workstation
 * version, then the shared base checks run.
 */
namespace Replay.Core.Implementation.Export.Validation.ExportingCpuSettings
{
  using Replay.Common.Contracts.Virtualization;
  using Replay.Core.Contracts.Export;
  public class VmwareWorkstationExportingAgentCpuSettingsValidator : ExportingAgentCpuSettingsValidatorBase
  {
    private readonly VmwareWorkstationVirtualMachineLocation _location;
    public VmwareWorkstationExportingAgentCpuSettingsValidator(AgentExportConfiguration agentExportConfiguration, VmwareWorkstationVirtualMachineLocation location) : base(agentExportConfiguration)
    {
      this._location = location;
    }
    public override void Validate()
    {
      // Versions 7 to 9 allow 8 CPUs and versions 10 to 12 allow 16. Any other version leaves
      // MaxVirtualCpuCount unchanged before base.Validate runs.
      switch (this._location.Version)
      {
      case VmwareVersion.Version7:
      case VmwareVersion.Version8:
      case VmwareVersion.Version9:
        this.MaxVirtualCpuCount = 8U;
        break;
      case VmwareVersion.Version10:
      case VmwareVersion.Version11:
      case VmwareVersion.Version12:
        this.MaxVirtualCpuCount = 16U;
        break;
      }
      base.Validate();
    }
  }
}
