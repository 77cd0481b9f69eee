/*
 * Runs an Oracle log truncation for one agent as a cancelable background job.
 * InitializeJobInternal resolves the agent and its descriptor. It also collects, from the newest
 * recovery point's volume metadata, the last log file sequence number of each Oracle instance that
 * has a database. TruncateLogs then chooses the truncation parameters, turns the retention policy
 * into a UTC cutoff date, and passes everything to an agent client, which truncates either one
 * named instance or all of them. After the client call returns, the truncation time is written
 * back into the agent's Oracle settings. Initialization must run first, because TruncateLogs
 * relies on the agent, descriptor and sequence numbers it fills in.
 */
using System;
using System.Linq;
using Replay.Agent.Contracts.Oracle;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Oracle;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Oracle.LogTruncation
{
    [BackgroundJobStaticInfo(BackgroundJobType.OracleLogTruncation,
                             IsCancelable = true,
                             JobProgressUnitName = "percent")]
    public class OracleLogTruncationJob : ParentBackgroundJob, IOracleLogTruncationJob
    {
        /// <summary>
        /// Set in InitializeJobInternal and read in TruncateLogs for its Oracle settings and in
        /// SaveLastLogTruncationDateTime to store the truncation time.
        /// </summary>
        private IAgent _agent;
        /// <summary>
        /// Supplies the display name, the agent client and the metadata credentials; it is also set
        /// during initialization.
        /// </summary>
        private AgentDescriptor _agentDescriptor;
        /// <summary>
        /// Filled once during initialization and handed unchanged to the agent; it stays empty when
        /// no recovery point or Oracle metadata is found.
        /// </summary>
        private LastSequenceNumberCollection _lastSequenceNumbers;

        public OracleLogTruncationJob(OracleLogTruncationJobRequest request)
            : base(request)
        {
            _lastSequenceNumbers = new LastSequenceNumberCollection();
        }

        [ExternalDependency]
        public IOracleService OracleService { get; set; }

        /// <summary>
        /// Narrows the base request so that the Oracle-specific fields such as InstanceName,
        /// IsNightlyJob and Parameters can be read.
        /// </summary>
        public new OracleLogTruncationJobRequest Request => (OracleLogTruncationJobRequest)base.Request;

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentClientFactory AgentClientFactory { get; set; }

        /// <summary>
        /// Single() requires the request to carry exactly one agent ID and throws otherwise.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent =>
            ReportingComponentsFactory.CreateOracleLogTruncationJobReportingComponent(this, Request.AgentIds.Single().ToString());

        /// <summary>
        /// The background job infrastructure runs TruncateLogs as the job body.
        /// </summary>
        protected override Action JobActionInternal => TruncateLogs;

        /// <summary>
        /// A null or empty InstanceName means every instance on the agent is truncated.
        /// </summary>
        private bool IsInstanceNameSpecified => !string.IsNullOrEmpty(Request.InstanceName);

        protected override void InitializeJobInternal()
        {
            Phase = OracleLocalization.JobPhasePending;
            // Exactly one agent ID is expected, and the same ID keys both the known-agent lookup
            // and the descriptor search.
            var agentId = Request.AgentIds.Single();
            _agent = AgentsProvider.AllKnownAgents[agentId];
            _agentDescriptor = AgentsProvider.AllAgents.FirstOrDefault(x => x.Value.Id == agentId).Value.Descriptor;
            Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleLogTruncationJob, _agentDescriptor.DisplayName);

            // A null result means the agent has no recovery points, so no sequence numbers are
            // collected.
            var recoveryPoint = GetMostRecentRecoveryPointForAgent(agentId);

            if ((recoveryPoint != null) && recoveryPoint.VolumeImages.Any())
            {
                foreach (var volumeImage in recoveryPoint.VolumeImages)
                {
                    if (volumeImage.HasOracleMetadata)
                    {
                        var metadata = volumeImage.Metadata.OracleMetadata;

                        foreach (var home in metadata.Homes)
                        {
                            if (home.Instances != null)
                            {
                                foreach (var instance in home.Instances)
                                {
                                    // Instances without database information carry no sequence
                                    // number and are skipped.
                                    if (instance.Database != null)
                                    {
                                        var lastSequenceNumber = new LogFileLastSequenceNumber
                                            {
                                                OracleInstanceName = instance.Name,
                                                SequenceNumber = instance.Database.LastLogFileSequenceNumber
                                            };

                                        // One entry is added for each qualifying instance on each
                                        // volume image, keyed by the instance name.
                                        _lastSequenceNumbers.Add(lastSequenceNumber);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a single truncation call to the agent and records the time only if that call
        /// returns without throwing.
        /// </summary>
        private void TruncateLogs()
        {
            var agentClient = AgentClientFactory.Create(_agentDescriptor);
            var agentSettings = _agent.Configuration.OracleSettings.Get().AgentOracleLogTruncationSettings;

            OracleLogsTruncationParameters oracleLogsTruncationParameters;
            // Nightly runs take the agent's own parameters, or the global defaults from
            // OracleService when the agent is set to use them; on-demand runs use the parameters
            // carried in the request.
            if (Request.IsNightlyJob)
            {
                oracleLogsTruncationParameters = agentSettings.UseDefaultParameters ? OracleService.GetOracleLogTruncationSettings().Parameters : agentSettings.Parameters;
            }
            else
            {
                oracleLogsTruncationParameters = Request.Parameters;
            }

            // The retention policy is converted to an absolute cutoff here, so the agent receives
            // a date rather than a unit and quantity.
            var deletionDate = CalculateDeletionDate(oracleLogsTruncationParameters.RetentionPolicy);

            var agentTruncationParameters = new AgentOracleLogsTruncationParameters
                {
                    DeletionDate = deletionDate,
                    DeletionPolicy = oracleLogsTruncationParameters.DeletionPolicy,
                    NumberArchiveFiles = oracleLogsTruncationParameters.NumberArchiveFiles,
                    LastSequenceNumbers = _lastSequenceNumbers,
                    MetadataCredentials = _agentDescriptor.MetadataCredentials
                };

            // A named instance limits truncation to that instance; otherwise the agent truncates
            // all instances. Both paths pass the same parameters, including the sequence numbers
            // of every collected instance.
            if (IsInstanceNameSpecified)
            {
                agentClient.TruncateOracleLogsForInstance(Request.InstanceName, agentTruncationParameters);
                SaveLastLogTruncationDateTime();
            }
            else
            {
                agentClient.TruncateOracleLogs(agentTruncationParameters);
                SaveLastLogTruncationDateTime();
            }
        }

        /// <summary>
        /// Subtracts the retention quantity from the current UTC time in the policy's unit. For
        /// example, Weeks with Quantity 2 becomes 14 days back, and Months with Quantity 1 moves
        /// one calendar month back, with AddMonths clamping to the last day of a shorter month.
        /// </summary>
        private static DateTime CalculateDeletionDate(OracleLogsRetentionPolicy retentionPolicy)
        {
            var UtcNow = DateTime.UtcNow;
            DateTime DeletionDate;
            switch (retentionPolicy.Unit)
            {
                case RetentionUnit.Days:
                    DeletionDate = UtcNow.AddDays(-retentionPolicy.Quantity);
                    break;
                case RetentionUnit.Weeks:
                    var numberDays = retentionPolicy.Quantity * 7;
                    DeletionDate = UtcNow.AddDays(-numberDays);
                    break;
                case RetentionUnit.Months:
                    DeletionDate = UtcNow.AddMonths(-retentionPolicy.Quantity);
                    break;
                case RetentionUnit.Years:
                    DeletionDate = UtcNow.AddYears(-retentionPolicy.Quantity);
                    break;
                // An unrecognised unit yields DateTime's default value, which is the earliest
                // representable date.
                default:
                    DeletionDate = new DateTime();
                    break;
            }

            return DeletionDate;
        }

        /// <summary>
        /// Takes the newest recovery point by UTC creation time, or null when the agent has none.
        /// </summary>
        private IRecoveryPoint GetMostRecentRecoveryPointForAgent(Guid agentId)
        {
            var recoveryPoint =
                RecoveryPointsProvider.QueryRecoveryPoints(agentId, false, false)
                                      .Values
                                      .OrderByDescending(x => x.UtcCreateTimestamp)
                                      .FirstOrDefault();
            return recoveryPoint;
        }

        /// <summary>
        /// Reads the agent's Oracle settings, stamps the current UTC time as the last truncation,
        /// and writes the settings back through Set so the change is stored.
        /// </summary>
        private void SaveLastLogTruncationDateTime()
        {
            var agentOracleSettings = _agent.Configuration.OracleSettings.Get();
            agentOracleSettings.AgentOracleLogTruncationSettings.LastLogTruncation = DateTime.UtcNow;
            _agent.Configuration.OracleSettings.Set(agentOracleSettings);
        }
    }
}
