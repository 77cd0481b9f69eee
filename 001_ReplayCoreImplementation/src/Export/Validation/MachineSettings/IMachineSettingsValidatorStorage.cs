using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.MachineSettings
{
    /// <summary>
    /// Gives the validator of the machine settings of an export (location, volume images, agent), by the kind of its location.
    /// </summary>
    public interface IMachineSettingsValidatorStorage
    {
        ValidatorBase GetValidator(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> parameter);
    }
}
