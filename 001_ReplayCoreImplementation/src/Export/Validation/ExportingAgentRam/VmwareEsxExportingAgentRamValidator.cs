using Replay.Core.Contracts.Export;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.ExportingAgentRam
{
    /// <summary>
    /// ESXi needs at least 64 MB for a machine, in multiples of 4 MB; then the range of every export applies.
    /// </summary>
    public class VmwareEsxExportingAgentRamValidator : ExportingAgentRamValidatorBase
    {
        public const uint MinEsxRamSizeMB = 64;
        public const uint MemoryGranularityMB = 4;

        public VmwareEsxExportingAgentRamValidator(uint ramInMegabytes)
            : base(ramInMegabytes)
        {
        }

        public override void Validate()
        {
            if (RamInMegabytes < MinEsxRamSizeMB || RamInMegabytes % MemoryGranularityMB != 0)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.InvalidMemorySizeForESXiExport));
            }

            base.Validate();
        }
    }
}
