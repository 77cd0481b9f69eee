/*
 * Child background job that switches one Oracle instance, named in its request, to archive log
 * mode on the agent. Initialization resolves the agent from the request's agent id and sets the
 * pending phase and summary. The job action then sends the instance and its credentials through
 * the agent client. A failure reported in the result is turned into a
 * SqlPlusCommandExecutorException carrying the innermost error message.
 */
using System;
using System.Globalization;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Oracle;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle.EnableArchiveLogMode;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Oracle.EnableArchiveLogMode
{
    /// <summary>
    /// Job class to enable Archive Log mode on the Oracle databases.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.OracleEnableArchiveLogModeOnDatabase, IsCancelable = false, JobProgressUnitName = "none")]
    public class EnableArchiveLogModeOnDatabaseJob : ChildBackgroundJob, IEnableArchiveLogModeOnDatabaseJob
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Assigned in initialization; the job action uses it without a null check, so
        /// initialization must run first.
        /// </summary>
        private IProtectedAgent _agent;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnableArchiveLogModeOnDatabaseJob" /> class.
        /// </summary>
        /// <param name="request">Request object.</param>
        public EnableArchiveLogModeOnDatabaseJob(EnableArchiveLogModeOnDatabaseJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Gets the request object.
        /// </summary>
        public new EnableArchiveLogModeOnDatabaseJobRequest Request
        {
            get
            {
                return (EnableArchiveLogModeOnDatabaseJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets or sets the agents provider.
        /// </summary>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <inheritdoc />
        protected override Action JobActionInternal
        {
            get
            {
                return EnableArchiveLogMode;
            }
        }

        private string InstanceName
        {
            // Follows the request through its instance credentials to the instance, so all of them
            // must be non-null when this is read.
            get { return Request.InstanceCredentials.Instance.Name; }
        }

        /// <inheritdoc />
        protected override void InitializeJobInternal()
        {
            // The as cast yields null for an agent that is not a ProtectedAgent, which is reported
            // the same way as an unknown id.
            _agent = AgentsProvider.AllKnownAgents[Request.AgentId] as ProtectedAgent;

            if (_agent == null)
            {
                string agentNotFoundMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, OracleLocalization.AgentNotFoundSkipEnableArchiveLogMode, Request.AgentId);
                throw new AgentNotFoundException(agentNotFoundMessage);
            }

            Phase = OracleLocalization.JobPhasePending;
            // The summary combines the instance name from the request with the resolved agent's
            // display name.
            Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.EnableArchiveLogModeOnDatabaseJob, InstanceName, _agent.DisplayName);
        }

        private void EnableArchiveLogMode()
        {
            Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseEnableArchiveLogMode);

            _logger.Debug("Start enabling Archive log mode for Oracle database instance '{0}' on agent '{1}'", InstanceName, _agent.DisplayName);

            // The switch itself is carried out by the agent. Its result reports failure through
            // ExceptionDetails rather than by throwing here.
            EnableArchiveLogModeOnDatabaseResult result = _agent
                .GetAgentClient()
                .SwitchOracleDatabaseToArchiveLogMode(Request.InstanceCredentials);

            if (result.ExceptionDetails != null)
            {
                _logger.Debug("Enabling Archive log mode for Oracle database instance '{0}' on agent '{1}' has been failed on phase '{2}'", InstanceName, _agent.DisplayName, result.State);

                var actualException = result.ExceptionDetails;
                // The inner exception chain is walked to its deepest entry. For a wrapper around a
                // wrapper around the real error, only the innermost message is kept in the thrown
                // exception.
                while (actualException.InnerException != null)
                 {
                     actualException = actualException.InnerException;
                 }

                throw new SqlPlusCommandExecutorException(actualException.Message);
            }

            // Reached only when ExceptionDetails is null; result.State is logged as the phase the
            // agent reached.
            _logger.Debug("Enabling Archive log mode for Oracle database instance '{0}' on agent '{1}' has been finished. Phase '{2}'", InstanceName, _agent.DisplayName, result.State);
        }
    }
}
