/*
 * Adds internal checks to the public agent validation helper, covering replicated agent creation,
 * display names and batch protection changes.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Transfer;

    public interface IAgentsValidationHelperInternal : IAgentsValidationHelper
    {
        void ValidateReplicatedAgentCreationParameters(Guid agentId, string displayName, Guid repositoryId);

        void ValidateAgentDisplayName(Guid agentId, string displayName);

        void ValidateBatchAgentsProtectionChangedRequest(BatchAgentsProtectionChangedRequest request);

        /// <summary>
        /// Reports problems as a sequence of exceptions that the caller receives, and honours a
        /// cancellation token.
        /// </summary>
        IEnumerable<Exception> CleanAddProtectedAgentsRequest(AddProtectedAgentsRequest addProtectedAgentsRequest, CancellationToken cancellationToken);
    }
}
