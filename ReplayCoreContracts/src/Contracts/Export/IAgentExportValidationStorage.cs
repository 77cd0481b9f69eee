using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// Gives the validator of an agent's export to a location, by the kind of its location.
    /// </summary>
    public interface IAgentExportValidationStorage
    {
        ValidatorBase GetValidator(AgentExportValidationParameters parameter);
    }
}
