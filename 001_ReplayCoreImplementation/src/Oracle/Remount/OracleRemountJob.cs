/*
 * Parent background job that remounts each Oracle instance on one agent whose cached metadata
 * shows it stopped, missing its listener or VSS writer service, in backup mode or only mounted.
 * InitializeJobInternal resolves the agent, gathers instances from its cached metadata, filters
 * them and creates one OracleRemountDatabaseJob child per selected instance. The job action then
 * starts all children in parallel, waits for their tasks and forces a refresh of the agent's
 * metadata cache. When no instance needs remounting, no children are created and only the cache
 * refresh happens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.Remount;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Oracle.Remount
{
    /// <summary>
    /// Parent background job for remounting Oracle databases on an agent without changes.
    /// </summary>
  [BackgroundJobStaticInfo(BackgroundJobType.OracleRemountJob, IsCancelable = false, JobProgressUnitName = "percent")]
    public class OracleRemountJob : ParentBackgroundJob, IOracleRemountJob      
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set by InitializeJobInternal after a successful lookup; RemountOracleDatabases and
        /// CreateChildJobs rely on it.
        /// </summary>
        private Core.Implementation.Agents.ProtectedAgent _agent;
        private string _agentDisplayName;

        /// <summary>
        /// Creates instance of the Oracle Remount Job.
        /// </summary>
        /// <param name="request">Describes the request details.</param>
        public OracleRemountJob(OracleRemountJobRequest request) : base(request)
        {            
        }
        
        /// <summary>
        /// Gets the casted request.
        /// </summary>
        public new OracleRemountJobRequest Request
        {
            get
            {
                return (OracleRemountJobRequest)base.Request;                
            }
        }        

        /// <summary>
        /// Gets or sets the backup job instance builder.
        /// </summary>
        /// <value>
        /// The backup job instance builder.
        /// </value>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }
        
        /// <summary>
        /// Gets or sets the agents provider.
        /// </summary>
        /// <value>
        /// The agents provider.
        /// </value>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }
        
        /// <summary>
        /// Gets the Oracle service.
        /// </summary>
        [ExternalDependency]
        public IOracleService OracleService { get; set; }

        /// <summary>
        /// Gets the component that is responsible for events reported by this job.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // A new reporting component is built on each read, carrying the agent ID as a
                // string.
                return ReportingComponentsFactory.CreateOracleRemountJobReportingComponent(this, AgentId.ToString());
            }
        }

        /// <summary>
        /// Gets must-override behavior of the job.
        /// </summary>
        protected override Action JobActionInternal
        {
            get
            {
                return RemountOracleDatabases;
            }
        }

        private Guid AgentId
        {
            get
            {
                // SingleOrDefault yields Guid.Empty for a request with no agent IDs, which
                // InitializeJobInternal rejects, and throws InvalidOperationException for more
                // than one.
                return Request.AgentIds.SingleOrDefault();
            }
        }
        
        /// <summary>
        /// Initializes the Oracle remount Job.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            Phase = OracleLocalization.JobPhasePending;
            Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleRemountJob, _agentDisplayName);
            // Built up front because both not-found branches below throw the same text.
            string exceptionMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, OracleLocalization.AgentNotFoundSkipRemountOracleDatabases, AgentId);
            if (AgentId != Guid.Empty)
            {
                // The as cast makes a known agent that is not a ProtectedAgent fail the same way
                // as an unknown one.
                _agent = AgentsProvider.AllKnownAgents[AgentId] as ProtectedAgent;
                if (_agent != null)
                {
                    _agentDisplayName = _agent.DisplayName;
                    // Children are created during initialization, so the set of instances is fixed
                    // by the metadata cache as read at this point.
                    CreateChildJobs();
                }
                else
                {
                    throw new AgentNotFoundException(exceptionMessage);
                }
            }
            else
            {
                throw new AgentNotFoundException(exceptionMessage);
            }
        }

        private void RemountOracleDatabases()
        {
            _logger.Debug("Start remounting Oracle database instances on agent '{0}'", _agentDisplayName);
            Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseRemountOracleDatabasesOnAgent, _agentDisplayName);            

            // All children are started concurrently; with no children, nothing is started or
            // awaited.
            Parallel.ForEach(ChildJobs, job => job.StartJob());
            // WaitAll throws if the cancellation token fires or any child task fails or is
            // canceled, in which case the cache refresh below does not run.
            Task.WaitAll(ChildJobs.Select(x => x.Task).ToArray(), CancellationToken);

            // Refreshed only after all child tasks complete, since the remount steps change the
            // instance and database state that selection read from this cache.
            _agent.ForceMetadataCacheUpdate();
        }

        private void CreateChildJobs()
        {
            // One set of metadata credentials is read once and shared by every child request.
            var metadataCreds = _agent.ReadMetadataCredentials();
            var instances = GetOracleInstancesForAgent(_agent);
            var instancesToRemount = SelectOracleInstancesToRemount(instances);

            if (!instancesToRemount.Any())
            {
                _logger.Debug("All Oracle databases are already mounted on agent '{0}'. Skip remounting Oracle databases.", _agent.DisplayName);
            }

            foreach (var instance in instancesToRemount)
            {
                // ParentBackgroundJob links the child to this job; the Oracle home name is copied
                // from the instance itself.
                var request = new OracleRemountDatabaseJobRequest
                {
                    ParentBackgroundJob = this,
                    AgentId = AgentId,
                    InstanceCredentials = new OracleInstanceMetadataCredentials
                    {
                        Instance = instance,
                        MetadataCredentials = metadataCreds,
                        OracleHomeName = instance.OracleHomeName
                    }
                };

                // A built job that is not an IOracleRemountDatabaseJob throws InvalidCastException
                // and stops initialization.
                var job = (IOracleRemountDatabaseJob)BackgroundJobInstanceBuilder.CreateJob(request);
                AddChildJob(job);
            }
        }

        private static List<OracleInstance> GetOracleInstancesForAgent(IProtectedAgent agent)
        {
            List<OracleInstance> instances = new List<OracleInstance>();
            // Missing metadata, Oracle metadata, homes or per-home instance lists each count as
            // empty, so the method returns an empty list rather than throwing.
            var agentMetadata = agent.GetCachedMetadata(false);
            if (agentMetadata != null && agentMetadata.OracleMetadata != null)
            {
                var oracleMetadata = agentMetadata.OracleMetadata;
                var homes = oracleMetadata.Homes;
                if (homes != null)
                {
                    foreach (var home in homes)
                    {
                        if (home.Instances != null)
                        {
                            foreach (var instance in home.Instances)
                            {
                                instances.Add(instance);
                            }
                        }
                    }
                }
            }

            return instances;
        }

        private static List<OracleInstance> SelectOracleInstancesToRemount(IEnumerable<OracleInstance> instances)
        {
            // An instance is selected when any of its three service checks fails, or its database
            // is in backup mode or only mounted. For example, an instance with all three services
            // running and a Mounted database is selected, while the same instance with a null
            // Database is not.
            return instances
                 .Where(instance => !instance.IsRunning 
                     || !instance.IsTnsListenerServiceRunning
                     || !instance.IsVssWriterServiceRunning
                     || (instance.Database != null && (instance.Database.IsInBackupMode || instance.Database.OpenMode == DatabaseOpenMode.Mounted)))
                 .ToList();
        }
    }
}
