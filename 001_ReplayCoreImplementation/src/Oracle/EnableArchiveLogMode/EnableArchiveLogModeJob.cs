/*
 * Parent background job that switches every Oracle instance of one protected agent to archive log
 * mode, running one child job per instance that needs it. Initialization resolves the agent from
 * the single id in the request and reads the agent's cached Oracle metadata and credentials. It
 * refuses to continue unless every instance is running with database metadata, then creates a
 * child request for each instance not yet in archive mode. The job action starts all children in
 * parallel and waits for them. It includes the Oracle VSS writer only if each child completed,
 * then forces the agent's metadata cache to refresh. Initialization must run first, since the
 * action relies on _agent and ChildJobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.EnableArchiveLogMode;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Oracle.EnableArchiveLogMode
{
    /// <summary>
    /// Job class to enable Archive Log mode on all available Oracle databases on the protected machine.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.OracleEnableArchiveLogMode, IsCancelable = false, JobProgressUnitName = "none")]
    public class EnableArchiveLogModeJob : ParentBackgroundJob, IEnableArchiveLogModeJob
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Set during initialization, and only when the request's agent id resolves to a
        /// ProtectedAgent; the job action dereferences it without a check.
        /// </summary>
        private ProtectedAgent _agent;
        private string _agentHostName;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnableArchiveLogModeJob" /> class.
        /// </summary>
        /// <param name="request">Request object.</param>
        public EnableArchiveLogModeJob(EnableArchiveLogModeJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Gets the request object.
        /// </summary>
        public new EnableArchiveLogModeJobRequest Request
        {
            get
            {
                return (EnableArchiveLogModeJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets or sets the background job instance builder.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Gets or sets the agents provider.
        /// </summary>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <summary>
        /// Gets or sets the Oracle service.
        /// </summary>
        [ExternalDependency]
        public IOracleService OracleService { get; set; }

        /// <summary>
        /// Gets the job reporting component.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // A new reporting component is created on each read, tagged with the agent id as a
                // string.
                return ReportingComponentsFactory.CreateOracleEnableArchiveLogModeJobReportingComponent(this, AgentId.ToString());
            }
        }

        /// <inheritdoc />
        protected override Action JobActionInternal
        {
            get
            {
                return EnableArchiveLogMode;
            }
        }

        private Guid AgentId
        {
            get
            {
                // SingleOrDefault yields Guid.Empty when the request holds no ids and throws if it
                // holds more than one.
                return Request.AgentIds.SingleOrDefault();
            }
        }

        /// <inheritdoc />
        protected override void InitializeJobInternal()
        {
            Phase = OracleLocalization.JobPhasePending;
            // _agentHostName has not been resolved yet at this point, so the summary is written
            // again below once the agent is found.
            Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.EnableArchiveLogModeJob, _agentHostName);

            string agentNotFoundMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, OracleLocalization.AgentNotFoundSkipEnableArchiveLogMode, AgentId);

            if (AgentId != Guid.Empty)
            {
                // The as cast gives null for an agent of another type, which is then reported like
                // a missing agent.
                _agent = AgentsProvider.AllKnownAgents[AgentId] as ProtectedAgent;

                if (_agent != null)
                {
                    _agentHostName = _agent.DisplayName;

                    Phase = OracleLocalization.JobPhasePending;
                    Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.EnableArchiveLogModeJob, _agentHostName);

                    // Child jobs are created during initialization, so any metadata or selection
                    // failure surfaces here rather than when the job runs.
                    CreateChildJobs();
                }
                else
                {
                    throw new AgentNotFoundException(agentNotFoundMessage);
                }
            }
            else
            {
                throw new AgentNotFoundException(agentNotFoundMessage);
            }
        }

        private void EnableArchiveLogMode()
        {
            _logger.Debug("Start enabling Archive log mode for all Oracle database instances on agent '{0}'", _agentHostName);
            Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseEnableArchiveLogModeOnAgent, _agentHostName);

            // Children are started concurrently and their tasks awaited together. If any awaited
            // task faults or the token is cancelled, Task.WaitAll throws, and neither the writer
            // inclusion nor the cache refresh below runs.
            Parallel.ForEach(
                ChildJobs,
                job => job.StartJob());

            Task.WaitAll(ChildJobs.Select(x => x.Task).ToArray(), CancellationToken);

            // All over an empty child list is true, so when every instance was already in archive
            // mode the VSS writer is still included.
            if (ChildJobs.All(childJob => childJob.Status == JobStatus.Completed))
            {
                _logger.Debug("All Oracle databases were turned to Archive Log mode. Including Oracle Vss writer for agent '{0}'", _agent.DisplayName);
                OracleService.IncludeOracleVssWriter(AgentId.ToString());
            }
            else
            {
                _logger.Debug("Some Oracle databases failed to enable Archive Log mode. Oracle Vss writer staying excluded for agent '{0}'", _agent.DisplayName);
            }

            // The refresh runs on both branches, after all children have finished.
            _agent.ForceMetadataCacheUpdate();
        }

        private void CreateChildJobs()
        {
            // The credentials are read once, and the same object is shared by every child request.
            MetadataCredentials credentials = _agent.ReadMetadataCredentials();
            List<OracleInstance> oracleInstances = GetOracleInstancesForAgent(_agent);

            // One instance that is not running or lacks database metadata stops the whole job
            // before any child is created. An agent with no instances passes, because All over an
            // empty list is true.
            if (!IsFullMetadataAvailableForAllDatabases(oracleInstances))
            {
                _logger.Debug("Unable to switch Oracle databases to Archive log mode for agent '{0}'. Seems like full metadata is not available for some instances.", _agentHostName);

                string exceptionMessage = SafeFormatter.Format(
                    OracleLocalization.Culture,
                    OracleLocalization.UnableToEnableArchiveLogModeWithoutFullMetadata,
                    _agentHostName);

                throw new UnableToEnableArchiveLogModeException(exceptionMessage);
            }

            List<OracleInstance> instancesToEnableArchiveLogMode = SelectOracleInstancesToEnableArchiveLogMode(oracleInstances);

            // An empty selection only logs; the job then runs with no children.
            if (!instancesToEnableArchiveLogMode.Any())
            {
                _logger.Debug("All available Oracle instances on agent '{0}' is already in Archive log mode. Skip enabling archive log mode.", _agent.DisplayName);
            }

            foreach (OracleInstance instance in instancesToEnableArchiveLogMode)
            {
                // Each request carries this job as parent, the agent id, and the instance paired
                // with the shared credentials.
                EnableArchiveLogModeOnDatabaseJobRequest enableArchiveLogModeOnDatabaseJobRequest = new EnableArchiveLogModeOnDatabaseJobRequest
                {
                    ParentBackgroundJob = this,
                    AgentId = AgentId,
                    InstanceCredentials = new OracleInstanceMetadataCredentials
                    {
                        Instance = instance,
                        MetadataCredentials = credentials
                    }
                };

                IEnableArchiveLogModeOnDatabaseJob returnValue =
                    (IEnableArchiveLogModeOnDatabaseJob)BackgroundJobInstanceBuilder.CreateJob(enableArchiveLogModeOnDatabaseJobRequest);
                AddChildJob(returnValue);
            }
        }

        private static bool IsFullMetadataAvailableForAllDatabases(List<OracleInstance> instances)
        {
            // Both conditions must hold for every instance. With instance A running with a
            // database and instance B stopped, the result is false.
            return instances.All(instance => instance.IsRunning && instance.Database != null);
        }

        private static List<OracleInstance> GetOracleInstancesForAgent(IProtectedAgent agent)
        {
            var oracleInstances = new List<OracleInstance>();

            // Instances come from cached metadata. A null at any level (metadata, Oracle metadata,
            // homes or a home's instances) yields fewer or no instances rather than an error.
            AgentMetadata agentMetadata = agent.GetCachedMetadata(false);

            if (agentMetadata != null && agentMetadata.OracleMetadata != null)
            {
                OracleMetadata oracleMetadata = agentMetadata.OracleMetadata;

                OracleHomeCollection homes = oracleMetadata.Homes;
                if (homes != null)
                {
                    foreach (OracleHome oracleHome in homes)
                    {
                        if (oracleHome.Instances != null)
                        {
                            foreach (OracleInstance instance in oracleHome.Instances)
                            {
                                oracleInstances.Add(instance);
                            }
                        }
                    }
                }
            }

            return oracleInstances;
        }

        private static List<OracleInstance> SelectOracleInstancesToEnableArchiveLogMode(IEnumerable<OracleInstance> instances)
        {
            // After the check in CreateChildJobs, the running and database conditions hold for
            // every instance, so the log mode decides the selection. An instance already in
            // Archive mode is left out.
            return instances
                   .Where(instance => instance.IsRunning && instance.Database != null && instance.Database.LogMode != LogMode.Archive)
                   .ToList();
        }
    }
}
