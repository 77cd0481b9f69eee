using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// Gives the validator of the processors of an exported machine, by the kind of its location.
    /// </summary>
    public interface IExportingAgentCpuSettingsValidatorStorage
    {
        ValidatorBase GetValidator(AgentExportConfiguration parameter);
    }
}
