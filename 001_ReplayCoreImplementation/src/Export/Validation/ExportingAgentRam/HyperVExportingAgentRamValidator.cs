/*
 * Applies the base class's RAM check first, then Hyper-V's 2 MB step, then the host's physical
 * memory read through WMI. Each failure throws an ExportException with a localized message.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Export;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.ExportingAgentRam
{
    /// <summary>
    /// Hyper-V takes the memory of a machine in multiples of 2 MB, and can't start a machine with more memory than the host has.
    /// </summary>
    public class HyperVExportingAgentRamValidator : ExportingAgentRamValidatorBase
    {
        public const uint MemoryGranularityMB = 2;
        private const ulong BytesInMegabyte = 1024 * 1024;

        private readonly IWmiWrapper _wmiWrapper;

        public HyperVExportingAgentRamValidator(IWmiWrapper wmiWrapper, uint ramInMegabytes)
            : base(ramInMegabytes)
        {
            _wmiWrapper = wmiWrapper;
        }

        public override void Validate()
        {
            base.Validate();

            // Example: 4097 MB gives 4097 % 2 = 1 and is refused; 4096 passes.
            if (RamInMegabytes % MemoryGranularityMB != 0)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.InvalidMemorySizeForHyperVExport));
            }

            // The WMI value is taken as bytes, and integer division rounds it down to whole
            // megabytes. Example: 17179869184 bytes gives 16384 MB, so a request for 16386 MB is
            // refused.
            ulong hostRamInMegabytes = _wmiWrapper.GetAmountOfRam() / BytesInMegabyte;
            if (RamInMegabytes > hostRamInMegabytes)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.RequestedRamSizeExceedsHyperVHostAvailableResources));
            }
        }
    }
}
