/*
 * Turns a finished background job into a storage record and hands it to the reports storage
 * service on a separate task, so Write returns without waiting for storage. CreateJobInfoRecord
 * gathers the record from the job, the core metadata captured at construction, the current
 * configuration and the agent name selector. Once the storage call finishes, whether it succeeded
 * or not, the jobs organizer is told that the job was persisted, and any failure is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Replay.Common.Contracts.Metadata;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Reporting;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public class BackgroundJobReportWriter : IBackgroundJobInfoWriter
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IReportsStorageService _reportsStorageService;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IBackgroundJobInfoSerializer _serializer;
        private readonly IAgentNameSelector _agentNameSelector;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;
        /// <summary>
        /// Read once at construction, so the core id and host name in every record reflect the
        /// metadata as it was then.
        /// </summary>
        private readonly CoreBasicMetadata _metadata;

        public BackgroundJobReportWriter(
            [NotNull] IReportsStorageService reportsStorageService,
            [NotNull] IBackgroundJobInfoSerializer serializer,
            [NotNull] ICoreSettingsService coreSettingsService,
            [NotNull] ICoreMetadataService coreMetadataService,
            [NotNull] IAgentNameSelector agentNameSelector,
            [NotNull] IWhiteLabelingService whiteLabelingService,
            [NotNull] IBackgroundJobsOrganizer backgroundJobsOrganizer)
        {
            _reportsStorageService = reportsStorageService;
            _coreSettingsService = coreSettingsService;
            _agentNameSelector = agentNameSelector;
            _serializer = serializer;
            _whiteLabelingService = whiteLabelingService;
            _backgroundJobsOrganizer = backgroundJobsOrganizer;
            _metadata = coreMetadataService.GetCurrentBasic();
        }

        public void Write([NotNull] BackgroundJobInfo jobInfo)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _logger.Debug("Registering a newly finished background job in an external database");

                    // The record, including the serialized job, is built on the worker task, so a
                    // failure while building it lands in the catch below rather than in the caller
                    // of Write.
                    Task task = _reportsStorageService.AddAsync(CreateJobInfoRecord(jobInfo));

                    // Runs after the add completes in any state, so the organizer is notified even
                    // when storing failed; the task this continuation returns is not awaited.
                    task.ContinueWith(parent =>
                    {
                        if (parent.Exception != null)
                        {
                            _logger.ErrorException(parent.Exception, "Failed to add a background job in an external database");
                        }

                        _backgroundJobsOrganizer.OnJobInfoPersistedToStorage(jobInfo.Id);
                    });

                    // Blocks the worker until the add finishes so that a failure surfaces here as
                    // an exception; it is then logged by the catch as well as by the continuation,
                    // and rethrown to the outer task.
                    task.GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception,
                                           "Cannot register a newly finished background job in an external database");
                    throw;
                }
            }).IgnoreExceptions();
        }

        private JobInfoRecord CreateJobInfoRecord(BackgroundJobInfo jobInfo)
        {
            List<string> agentNames = new List<string>();
            AgentIdsCollection ids = jobInfo.Request.AgentIds;

            // With no agent ids the record gets a single Guid.Empty id and an empty name list;
            // otherwise there is one display name per id, in the same order, so two ids give two
            // names.
            if (ids == null || !ids.Any())
            {
                ids = new AgentIdsCollection {Guid.Empty};
            }
            else
            {
                agentNames =
                    ids.Select(id => _agentNameSelector.SelectAgentDisplayName(id)).ToList();
            }

            // The display name is read from configuration on every call, unlike the core id and
            // host name; the error message and details stay null when the job has no failure
            // reason.
            return new JobInfoRecord
                   {
                       JobId = jobInfo.Id,
                       CoreId = _metadata.Id,
                       CoreName = _metadata.HostName,
                       CoreDisplayName = _coreSettingsService.ReadConfiguration().DisplayName,
                       AgentIds = ids.ToList(),
                       AgentNames = agentNames,
                       JobTypeValue = jobInfo.JobType,
                       JobType = jobInfo.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements),
                       JobSummary = jobInfo.Summary,
                       JobStatus = jobInfo.Status,
                       ErrorMessage = jobInfo.FailureReason != null ? jobInfo.FailureReason.Message : null,
                       ErrorDetails = jobInfo.FailureReason != null ? jobInfo.FailureReason.Detail : null,
                       CreationTime = jobInfo.CreationTime,
                       StartTime = jobInfo.StartTime,
                       EndTime = jobInfo.EndTime,
                       TotalWork = jobInfo.TotalWork,
                       WorkUnit = jobInfo.WorkUnit,
                       SerializedBackgroundJobInfo = _serializer.Serialize(jobInfo),
                       JobKind = jobInfo.JobKind
                   };
        }
    }
}
