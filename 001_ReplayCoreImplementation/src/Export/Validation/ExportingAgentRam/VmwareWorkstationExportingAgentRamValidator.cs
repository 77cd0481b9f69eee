using Replay.Core.Contracts.Export;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.ExportingAgentRam
{
    /// <summary>
    /// VMware Workstation takes the memory of a machine in multiples of 4 MB, within the range of every export.
    /// </summary>
    public class VmwareWorkstationExportingAgentRamValidator : ExportingAgentRamValidatorBase
    {
        public const uint MemoryGranularityMB = 4;

        public VmwareWorkstationExportingAgentRamValidator(uint ramInMegabytes)
            : base(ramInMegabytes)
        {
        }

        public override void Validate()
        {
            base.Validate();

            if (RamInMegabytes % MemoryGranularityMB != 0)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.InvalidMemorySizeForVMWareExport));
            }
        }
    }
}
