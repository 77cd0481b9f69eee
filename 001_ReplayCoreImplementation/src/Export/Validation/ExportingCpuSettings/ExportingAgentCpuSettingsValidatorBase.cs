using System;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.ExportingCpuSettings
{
    /// <summary>
    /// Provide validation of CPU count and cores per CPU settings. CPU count should be a power of two,
    /// cores per CPU a power of two or three times a power of two.
    /// If maximum CPU count settings are specified the validation will be based on them.
    /// </summary>
    public class ExportingAgentCpuSettingsValidatorBase : ValidatorBase
    {
        private const uint MinVirtualCpuCount = 1;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public ExportingAgentCpuSettingsValidatorBase(AgentExportConfiguration agentExportConfiguration)
        {
            CpuCount = agentExportConfiguration.CpuCount;
            CoresPerCpu = agentExportConfiguration.CoresPerCpu;
        }

        protected uint MaxVirtualCpuCount { get; set; }

        protected uint CpuCount { get; private set; }

        protected uint CoresPerCpu { get; private set; }

        public override void Validate()
        {
            // x & (x - 1) clears the lowest set bit, so it is zero only for powers of two and for
            // zero. For example, 8 & 7 = 0 passes, while 6 & 5 = 4 is rejected. A count of 0 gets
            // through this check.
            if ((CpuCount & (CpuCount - 1)) != 0)
            {
                _logger.Error("The overall number of CPUs and cores per CPUs of the exported machine should be a number in the power of two.");
                throw new ArgumentException(ExportLocalization.InvalidCpuCountForVirtualMachineExport);
            }
            // Cores pass as a power of two or as three times one. For example, 6 (6/3 = 2) and 3
            // (3/3 = 1) pass, but 9 (9/3 = 3) fails.
            if ((CoresPerCpu & (CoresPerCpu - 1)) != 0 && ((CoresPerCpu % 3 != 0) || (((CoresPerCpu / 3) & (CoresPerCpu / 3 - 1)) != 0)))
            {
                _logger.Error("Wrong Cores per CPU parameter. The CPU count for Virtual Machine export must be specified like power of 2 or the result of division Cores per CPU for 3, must be a power of 2.");
                throw new ArgumentException(ExportLocalization.InvalidCoresPerCountForVirtualMachineExport);
            }
            // Zero means no maximum was set, and then the range check, including the minimum of 1,
            // is skipped. Only derived validators set a maximum.
            if (MaxVirtualCpuCount != 0)
            {
                // The total checked is CpuCount times CoresPerCpu. For example, 2 × 6 = 12 must
                // lie within 1..max.
                RangeValidator.CheckInRange(CpuCount*CoresPerCpu, MinVirtualCpuCount, MaxVirtualCpuCount, ExportLocalization.CpuCount);
            }
        }
    }
}
