/*
 * Creates a single validator that checks whether an export can start for an agent, given its
 * export configuration, a set of recovery point ids and a job priority.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.CanStartExport
{
    public interface ICanStartExportValidationFactory
    {
        ValidatorBase CreateCanStartExportValidator(Guid agentId, AgentExportConfiguration exportConfiguration, IEnumerable<string> recoveryPointIds, ExportJobPriority priority);
    }
}
