using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.LocationSupportLargeFiles
{
    /// <summary>
    /// Gives the validator of whether an export location takes large files, by the kind of its location.
    /// </summary>
    public interface ILocationSupportLargeFilesValidatorStorage
    {
        ValidatorBase GetValidator(VirtualMachineLocation parameter);
    }
}
