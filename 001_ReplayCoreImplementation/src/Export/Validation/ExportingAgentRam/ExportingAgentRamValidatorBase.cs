/*
 * Checks that the RAM given to the exporting agent is within a fixed range, 1024 to 65536 MB.
 */
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Validation;
using System;

namespace Replay.Core.Implementation.Export.Validation.ExportingAgentRam
{
    public class ExportingAgentRamValidatorBase : ValidatorBase
    {
        public const uint MinRamSizeMB = 1024;

        public const uint MaxRamSizeMB = 65536;
          
        public ExportingAgentRamValidatorBase(UInt32 ramInMegabytes)
        {
            RamInMegabytes = ramInMegabytes;
        }

        protected uint RamInMegabytes {get; private set;}

        public override void Validate()
        {
            // Both ends of the range are allowed, and ExportLocalization.RamInMegabytes names the
            // field in the range message.
            RangeValidator.CheckInRange(RamInMegabytes, MinRamSizeMB, MaxRamSizeMB, ExportLocalization.RamInMegabytes);
        }
    }
}
