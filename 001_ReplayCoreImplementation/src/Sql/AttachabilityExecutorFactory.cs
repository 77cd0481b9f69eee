namespace Replay.Core.Implementation.Sql
{
    using System.Collections.Generic;

    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Sql;
    using Replay.Common.Implementation.Sql;
    using Replay.Common.Implementation.Utilities.IOWrappers;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.ReplayEngine;
    using Replay.Core.Contracts.Sql;
    using Replay.Core.Implementation.Agents;
    using Replay.Core.Implementation.DatabaseChecks;

    /// <summary>
    /// The attachability executor factory.
    /// </summary>
    public class AttachabilityExecutorFactory : IAttachabilityExecutorFactory
    {
        /// <summary>
        /// The factory holds the dependencies of both executor kinds. Each one is used by only one
        /// branch of Create.
        /// </summary>
        private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;

        private readonly IDatabaseAttachabilityCheckHelperFactory _databaseAttachabilityCheckHelperFactory;

        private readonly IFileWrapper _fileWrapper;

        private readonly IDirectoryWrapper _directoryWrapper;

        private readonly IAgentsProvider _agentsProvider;

        private readonly IAgentClientFactory _agentClientFactory;

        private readonly IReplayEngineService _replayEngineService;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttachabilityExecutorFactory"/> class.
        /// </summary>
        /// <param name="sqlInteractionHelperFactory">The sql interaction helper factory.</param>
        /// <param name="databaseAttachabilityCheckHelperFactory">The database attachability check helper factory.</param>
        /// <param name="fileWrapper">The file wrapper.</param>
        /// <param name="directoryWrapper">The directory wrapper.</param>
        /// <param name="agentsProvider">The agents provider.</param>
        /// <param name="agentClientFactory">The agent client factory.</param>
        /// <param name="replayEngineService">The replay engine service.</param>
        public AttachabilityExecutorFactory(
            ISqlInteractionHelperFactory sqlInteractionHelperFactory,
            IDatabaseAttachabilityCheckHelperFactory databaseAttachabilityCheckHelperFactory,
            IFileWrapper fileWrapper,
            IDirectoryWrapper directoryWrapper,
            IAgentsProvider agentsProvider,
            IAgentClientFactory agentClientFactory,
            IReplayEngineService replayEngineService)
        {
            _sqlInteractionHelperFactory = sqlInteractionHelperFactory;
            _databaseAttachabilityCheckHelperFactory = databaseAttachabilityCheckHelperFactory;
            _fileWrapper = fileWrapper;
            _directoryWrapper = directoryWrapper;
            _agentsProvider = agentsProvider;
            _agentClientFactory = agentClientFactory;
            _replayEngineService = replayEngineService;
        }

        /// <summary>
        /// Creates the appropriate IAttachabilityExecutor instance.
        /// </summary>
        /// <param name="checkJobHelper">The check job helper.</param>
        /// <param name="recoveryPoint">The recovery point.</param>
        /// <param name="instancesConfiguredForAttachability">The instances configured for attachability.</param>
        /// <param name="attachabilitySettings">The attachability settings.</param>
        /// <returns>returns appropriate IAttachabilityExecutor instance.</returns>
        public IAttachabilityExecutor Create(ICheckJobHelper checkJobHelper, IRecoveryPoint recoveryPoint, IDictionary<SqlServerVersion, InstanceCredentials> instancesConfiguredForAttachability, AttachabilitySettings attachabilitySettings)
        {
            IAttachabilityExecutor attachabilityExecutor;

            // Selects where the check runs. instancesConfiguredForAttachability, the file and
            // directory wrappers and the SQL helper factories are used only by the core executor.
            // The agent executor takes instance credentials from the agent's protection settings
            // instead.
            if (attachabilitySettings.IsAgentSideAttachabilityEnabled)
            {
                // The constructor resolves the agent right away, picking the active cluster node
                // and creating the client. Any failure in that lookup therefore surfaces from
                // Create.
                attachabilityExecutor = new AgentAttachabilityExecutor(checkJobHelper, recoveryPoint, _agentsProvider, _agentClientFactory, _replayEngineService, attachabilitySettings);
            }
            else
            {
                attachabilityExecutor = new CoreAttachabilityExecutor(checkJobHelper, recoveryPoint, instancesConfiguredForAttachability, _fileWrapper, _directoryWrapper, _sqlInteractionHelperFactory, _databaseAttachabilityCheckHelperFactory, attachabilitySettings);
            }

            // The agent executor releases its ephemeral callback account and closes its leftover
            // connections only when disposed, so the caller must dispose what is returned.
            return attachabilityExecutor;
        }
    }
}
