/*
 * Child background job that brings one Oracle instance on one agent back into service.
 * InitializeJobInternal resolves the agent and sets the summary, and the job action then uses the
 * agent client to start the instance service, disable backup mode and open the database, in that
 * order. InitializeJobInternal must run first, because RemountDatabase relies on the _agent it
 * stores. An exception from any agent call ends the sequence, leaving Progress at the last value
 * reached.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.Remount;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Oracle;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Oracle.Remount
{
   /// <summary>
   /// Remounts a single Oracle database tracked by an agent.
   /// </summary>
   [BackgroundJobStaticInfo(
        BackgroundJobType.OracleRemountDatabaseJob,
        IsCancelable = false,
        JobProgressUnitName = "percent")]
   public class OracleRemountDatabaseJob :
      ChildBackgroundJob,
      IOracleRemountDatabaseJob
   {      
      private IProtectedAgent _agent;

      /// <summary>
      /// Creates instance of Oracle Remount Database Job
      /// </summary>
      /// <param name="request">Describes the request details</param>
      public OracleRemountDatabaseJob(OracleRemountDatabaseJobRequest request) : base(request)
      {
         
      }

      /// <summary>
      /// Gets the casted request.
      /// </summary>
      public new OracleRemountDatabaseJobRequest Request
      {
         get
         {
            return (OracleRemountDatabaseJobRequest)base.Request;
         }
      }

      /// <summary>
      /// Gets or sets the agents provider.
      /// </summary>
      /// <value>
      /// The agents provider.
      /// </value>
      [ExternalDependency]
      public IAgentsProvider AgentsProvider { get; set; }

      /// <summary>
      /// Gets must-override behavior of the job.
      /// </summary>
      protected override Action JobActionInternal
      {
         get
         {
            return RemountDatabase;
         }
      }
      
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      private string InstanceName
      {
         get
         {
            return Request.InstanceCredentials.Instance.Name;
         }
      }
      
      /// <summary>
      /// Initializes the job.
      /// </summary>
      protected override void InitializeJobInternal()
      {         
         // The lookup result is cast with as, so a known agent that is not a ProtectedAgent is
         // also reported as not found.
         _agent =  AgentsProvider.AllKnownAgents[Request.AgentId] as ProtectedAgent;
         if (_agent == null)
         {
            // The exception text uses the invariant culture, while Summary and Phase use
            // OracleLocalization.Culture.
            string exceptionMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, OracleLocalization.AgentNotFoundSkipRemountOracleDatabases, Request.AgentId);
            throw new AgentNotFoundException(exceptionMessage);
         }

         Phase = OracleLocalization.JobPhasePending;         
         // Summary needs the agent's display name, so it is set only after the lookup succeeds.
         Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleRemountDatabaseJob, InstanceName, _agent.DisplayName);
      }
      
      private void RemountDatabase()
      {
         // One agent client serves all three agent calls below.
         var agentClient = _agent.GetAgentClient();
         Progress = 0U;
         Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseRemountOracleDatabase);
         _logger.Debug("Start remounting Oracle database instance '{0}' on agent '{1}'", InstanceName, _agent.DisplayName);
         
         Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseStartOracleServices, Request.InstanceCredentials.Instance.Name);
         agentClient.StartOracleInstanceService(Request.InstanceCredentials);
         // Progress marks finished steps: 50 after the service start, 60 after backup mode is
         // disabled and 100 once the database is open.
         Progress = 50UL;		 

         Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseDisablingBackupMode, Request.InstanceCredentials.Instance.Name);
         agentClient.DisableBackupModeForOracleDatabase(Request.InstanceCredentials);
         Progress = 60UL;		 

         Phase = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.PhaseOpenDatabase, Request.InstanceCredentials.Instance.Name);
         agentClient.OpenOracleDatabase(Request.InstanceCredentials);
         Progress = 100UL;
      }
   }
}
