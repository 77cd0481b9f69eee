/*
 * Assembles the writers that record background job information, using services injected once
 * through the constructor. The constructor only stores its seven services. Each call to
 * CreateWriters builds a new array that holds a single BackgroundJobReportWriter, and all seven
 * stored services are passed to it. Because no writer is cached, callers never share writer
 * instances between calls.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Reporting;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public class BackgroundJobInfoWritersFactory : IBackgroundJobInfoWritersFactory
    {
        private readonly IReportsStorageService _reportsStorageService;

        private readonly ICoreSettingsService _coreSettingsService;

        private readonly IBackgroundJobInfoSerializer _serializer;

        private readonly IAgentNameSelector _agentNameSelector;

        private readonly ICoreMetadataService _coreMetadataService;

        private readonly IWhiteLabelingService _whiteLabelingService;

        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;

        public BackgroundJobInfoWritersFactory(
            IReportsStorageService reportsStorageService,
            IBackgroundJobInfoSerializer serializer,
            ICoreSettingsService coreSettingsService,
            IAgentNameSelector agentNameSelector,
            ICoreMetadataService coreMetadataService,
            IWhiteLabelingService whiteLabelingService,
            IBackgroundJobsOrganizer backgroundJobsOrganizer )
        {
            _reportsStorageService = reportsStorageService;
            _coreSettingsService = coreSettingsService;
            _agentNameSelector = agentNameSelector;
            _coreMetadataService = coreMetadataService;
            _serializer = serializer;
            _whiteLabelingService = whiteLabelingService;
            _backgroundJobsOrganizer = backgroundJobsOrganizer;
        }

        /// <summary>
        /// Each call returns a new array with a new writer. Note that the writer takes the metadata
        /// service before the agent name selector, which is the reverse of this constructor's
        /// order.
        /// </summary>
        public IBackgroundJobInfoWriter[] CreateWriters()
        {
            return new IBackgroundJobInfoWriter[]
            {
                new BackgroundJobReportWriter(
                    _reportsStorageService,
                    _serializer,
                    _coreSettingsService,
                    _coreMetadataService,
                    _agentNameSelector,
                    _whiteLabelingService,
                    _backgroundJobsOrganizer )
            };
        }
    }
}
