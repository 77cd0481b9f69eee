/*
 * Builds a new CanStartExportValidator on each call, handing it the agent and recovery point
 * providers received at construction together with that call's export arguments. Creating the
 * validator runs no check; the providers are queried only when its Validate is called.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.CanStartExport
{
    public class CanStartExportValidationFactory : ICanStartExportValidationFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        public CanStartExportValidationFactory(IAgentsProvider agentsProvider, IRecoveryPointsProvider recoveryPointsProvider)
        {
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        public ValidatorBase CreateCanStartExportValidator(Guid agentId, AgentExportConfiguration exportConfiguration, IEnumerable<string> recoveryPointIds, ExportJobPriority priority)
        {
            return new CanStartExportValidator(_agentsProvider, _recoveryPointsProvider, agentId, exportConfiguration, recoveryPointIds, priority);
        }
    }
}
