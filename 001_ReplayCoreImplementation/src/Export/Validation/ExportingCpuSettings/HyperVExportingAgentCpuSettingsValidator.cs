/*
 * Hyper-V CPU settings check: the virtual CPU limit is taken from the host's processor core count
 * through WMI, then the shared base checks run.
 */
namespace Replay.Core.Implementation.Export.Validation.ExportingCpuSettings
{
  using Replay.Common.Contracts.WmiApi;
  using Replay.Common.Contracts.WmiApi.Environment;
  using Replay.Core.Contracts.Export;
  public class HyperVExportingAgentCpuSettingsValidator : ExportingAgentCpuSettingsValidatorBase
  {
    private readonly IWmiWrapper _wmiWrapper;
    public HyperVExportingAgentCpuSettingsValidator(IWmiWrapper wmiWrapper, AgentExportConfiguration agentExportConfiguration)
      : base(agentExportConfiguration)
    {
      this._wmiWrapper = wmiWrapper;
    }
    public override void Validate()
    {
      // This is set before base.Validate so that it is in place when the base checks run.
      this.MaxVirtualCpuCount = this._wmiWrapper.GetAmountOfProcessorCores();
      base.Validate();
    }
  }
}
