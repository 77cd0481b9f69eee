/*
 * Builds the data behind the core's summary, nostalgia, repository and job summary reports from
 * the injected repository, agent, recovery point, license, settings and report storage services.
 * The two summary entry points run repository, agent and core metadata gathering as three
 * concurrent tasks. A continuation then joins them and adds licensing and display data. Any fault
 * is flattened and rethrown as a ReportingException with a localized message carrying the
 * white-label product name. Agent reports come from each agent's volume images, ordered newest
 * first, which drive protected volume names, sizes, daily change rates, and the version and
 * encryption key fallbacks. Repository data is split into DVM, O3E and O3E phantom lists, each
 * sorted by name, and the class keeps no state beyond its injected services.
 */
namespace Replay.Core.Implementation.Reporting.SummaryReports {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using GarneNor.LicensePortal.Security;

    using Replay.Common.Contracts.CollectionAlgorithms;
    using Common.Contracts.CollectionDataContracts;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Configuring;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Reporting;
    using Replay.Core.Contracts.Settings;
    using Replay.Core.Implementation.Storage;
    using Replay.Common.Contracts.ApplicationId;
    using CoreMetadata = Common.Contracts.Metadata.CoreMetadata;
    using AgentMetadata = Common.Contracts.Metadata.AgentMetadata;
    using AgentDataContracts = Core.Contracts.Agents;
    using PhantomContracts = Replay.Core.Contracts.O3E.Phantom;
    using Contracts.RecoveryPoints;
    using Replay.Localization.Base.Contracts;
    using Core.Implementation.Reporting.Resources;
    using Replay.Core.Contracts.O3E;
    using Replay.Logging;
    using Replay.Reporting.Contracts;
    using Replay.Reporting.Contracts.SummaryReport;
    using Implementation.PersistCoreState;
    using Storage;

    /// <summary>
    /// Implementation of the <see cref="ISummaryReportingService"/> interface.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No")]
    public class SummaryReportingService : ISummaryReportingService {
        /// <summary>
        /// Shared by all instances; this class only writes debug-level messages through it.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        /// <summary>
        /// Holds the provider taken from the agents service at construction, so every later
        /// AllAgents and AllKnownAgents lookup goes through that one provider instance.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly ILicenseService _licenseService;
        private readonly IApplicationIdService _applicationIdService;
        private readonly IReportsStorageService _reportsStorageService;
        private readonly ICoreStateStorageService _coreStateStorageService;

        /// <summary>
        /// Initializes a new instance of the SummaryReportingService class.
        /// </summary>
        /// <param name="repositoriesProvider">
        /// Provides an interface to core repositories.
        /// </param>
        public SummaryReportingService(
            IMetadataCacheService metadataCacheService,
            IRepositoriesProvider repositoriesProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IAgentsService agentsService,
            ICoreSettingsService coreSettingsService,
            IWhiteLabelingService whiteLabelingService,
            ILicenseService licenseService,
            IApplicationIdService applicationIdService,
            IReportsStorageService reportsStorageService,
            ICoreStateStorageService coreStateStorageService) {
            _metadataCacheService = metadataCacheService;
            _repositoriesProvider = repositoriesProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            // Only the AgentsProvider of the agents service is kept; the service itself is not
            // stored.
            _agentsProvider = agentsService.AgentsProvider;
            _coreSettingsService = coreSettingsService;
            _whiteLabelingService = whiteLabelingService;
            _licenseService = licenseService;
            _applicationIdService = applicationIdService;
            _reportsStorageService = reportsStorageService;
            _coreStateStorageService = coreStateStorageService;
        }

        /// <summary>
        /// Gets a data for core summary report.
        /// </summary>
        /// <returns>Summary report item.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Summary report involves many data types by design and purpose. This does not reduce maintability.")]
        public SummaryReportItem GetCoreSummaryReportData(SummaryReportRequest request)
        {
            // Repository data, agent reports and core metadata do not depend on each other, so
            // each is gathered on its own task started through the default task factory.
            _logger.Debug("Creating a summary report");
            var repositoryWorker = Task<RepositoryReport>.Factory.StartNew(() => this.GetRepositoryReportData());
            var agentWorker = Task<IEnumerable<AgentReportItem>>.Factory.StartNew(() => this.CreateAgentReports(request));
            var coreMetadataTask = Task<CoreMetadata>.Factory.StartNew(() => _metadataCacheService.GetCoreMetadata());
            // ContinueWhenAll runs the callback once all three tasks have completed, whether they
            // succeeded or faulted.
            var createReportTask = Task.Factory.ContinueWhenAll(new Task[] { repositoryWorker, agentWorker, coreMetadataTask },
                antecedents =>
                    {
                        // Check for a failure state on the source tasks and throw an exception if one or more are detected.  This will transition the task state to faulted.
                        if (antecedents.Any(e => e.IsFaulted))
                        {
                            // Each faulted antecedent adds its own AggregateException, so the
                            // thrown exception is nested and faults the continuation task; the
                            // catch block below flattens it.
                            throw new AggregateException(antecedents.Where(e => e.Exception != null).Select(x => x.Exception).ToArray());
                        }
                        // A legacy group key is reported as is; any other key is replaced by the
                        // license service's GroupId as a string, and isLegacyKey tells the report
                        // which of the two it carries.
                        string groupKey = _licenseService.GetCoreLicenseInfo().GroupKey;
                        var isLegacyKey = LicenseKeyValidator.IsLegacyKey(groupKey);
                        if (!isLegacyKey) {
                            groupKey = _licenseService.GroupId.ToString();
                        }

                        // Result does not block here because every antecedent has completed, and
                        // the faulted check above rules out a rethrow.
                        var coreMetadata = coreMetadataTask.Result;
                        var report = new SummaryReportItem(
                            repositoryWorker.Result, 
                            agentWorker.Result, 
                            groupKey, 
                            isLegacyKey,
                            coreMetadata.Version)
                        {
                            CoreId = coreMetadata.CoreId,
                            CoreHostName = coreMetadata.HostName,                            
                            CoreDisplayName = this._coreSettingsService.ReadConfiguration().DisplayName,
                            StartTime = request.StartTime,
                            EndTime = request.EndTime
                        };

                            return report;
                    });
            try
            {
                // Blocks the caller until the continuation ends. A fault in a source task or in
                // the continuation itself, such as a failed license or settings read, surfaces
                // here as an AggregateException.
                return createReportTask.Result;
            }
            catch (AggregateException x)
            {
                // Flatten removes the nesting built at the throw above, so a ReportingException
                // raised inside a worker is found directly among InnerExceptions. Its message,
                // when one exists, is joined after the localized failure text with a space;
                // otherwise an empty string is joined.
                var innerException = x.Flatten();
                var message = string.Empty;
                var reportingException = innerException.InnerExceptions.FirstOrDefault(e => e is ReportingException);
                if (reportingException != null)
                {
                    message = reportingException.Message;
                }

                // The joined text is formatted with the white-label core product name, and the
                // flattened exception is kept as the inner exception.
                var report = SafeFormatter.Format(ReportingLocalization.Culture, string.Join(" ", ReportingLocalization.FailedToCreateSummaryReport, message), _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
                throw new ReportingException(
                    report,
                    innerException);
            }
        }

        /// <summary>
        /// Gets a data for core summary nostalgia report.
        /// Unlike the regular report this one reports data
        /// for jobs related to the time range retrieved in filter parameters, not the request.
        /// The date range in request defines the time range in which the content of the report is generated, whereas the
        /// time range in filter parameters determines the overall inclusive time range from which jobs should be
        /// retrieved to turn into report content.
        /// </summary>
        /// <returns>Summary report item.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Summary report involves many data types by design and purpose. This does not reduce maintability.")]
        public NostalgiaReportItem GetCoreNostalgiaSummaryReportData(SummaryReportRequest request, JobInfoFilterParameters filterParameters) {
            // Uses the same three concurrent workers as the regular summary; CreateAgentReports
            // still receives the request, so agent statistics use the request's StartTime and
            // EndTime.
            _logger.Debug("Creating a summary nostalgia report");
            Task<RepositoryReport> repositoryWorker = Task<RepositoryReport>.Factory.StartNew(() => this.GetRepositoryReportData());
            Task<IEnumerable<AgentReportItem>> agentWorker = Task<IEnumerable<AgentReportItem>>.Factory.StartNew(() => this.CreateAgentReports(request));
            Task<CoreMetadata> coreMetadataTask = Task<CoreMetadata>.Factory.StartNew(() => _metadataCacheService.GetCoreMetadata());

            // These storage reads run synchronously on the calling thread before the continuation
            // exists and outside the try block. An exception from them therefore propagates as is,
            // not as a ReportingException.
            var agentjobs = _reportsStorageService.GetJobsStatisticByAgentId(filterParameters);
            // Storage usage is limited to the filter's cores, and the filter's MinStartTime to
            // MaxStartTime window is mapped onto change start and end times.
            var filters = new RepositoryUsageFilterParameters { CoreIds = filterParameters.CoreIds, ChangeStartTime = filterParameters.MinStartTime, ChangeEndTime = filterParameters.MaxStartTime };
            // Records come back ordered by core id, highest first, and each one is projected into
            // a nostalgia repository item by ToNostalgiaReportItem.
            var options = new FetchOptions<CoreStateInfoRecord, NostalgiaRepositoryReportItem>
                          {
                              OrderByKeyId = (x) => x.CoreId,
                              OrderByDirection = OrderByDirection.Descending,
                              Projection= (x) => x.ToNostalgiaReportItem()
                          };
            var repositoryReportData = _coreStateStorageService.GetStorageUsage(filters, options);
            
            Task<NostalgiaReportItem> createReportTask = Task.Factory.ContinueWhenAll(
                new Task[] { repositoryWorker, agentWorker, coreMetadataTask },
                antecedents =>
                {
                    // Check for a failure state on the source tasks and throw an exception if one or more are detected.  This will transition the task state to faulted.
                    if (antecedents.Any(e => e.IsFaulted))
                    {
                        throw new AggregateException(antecedents.Where(e => e.Exception != null).Select(x => x.Exception).ToArray());
                    }
                    string groupKey = _licenseService.GetCoreLicenseInfo().GroupKey;
                    var isLegacyKey = LicenseKeyValidator.IsLegacyKey(groupKey);
                    if (!isLegacyKey)
                    {
                        groupKey = _licenseService.GroupId.ToString();
                    }

                    var coreMetadata = coreMetadataTask.Result;
                    // The precomputed job statistics and storage usage are passed next to the
                    // worker results; the report's StartTime and EndTime still come from the
                    // request.
                    var report = new NostalgiaReportItem(
                        repositoryWorker.Result, 
                        agentWorker.Result,
                        agentjobs,
                        repositoryReportData,
                        groupKey,
                        isLegacyKey,
                        coreMetadata.Version)
                    {
                        CoreId = coreMetadata.CoreId,
                        CoreHostName = coreMetadata.HostName,
                        CoreDisplayName = _coreSettingsService.ReadConfiguration().DisplayName,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime
                    };
                    
                    return report;
                });
            try {
                // Failure handling matches the regular summary: the exception is flattened, the
                // first ReportingException message is appended, and the result is rethrown as a
                // ReportingException.
                return createReportTask.Result;
            } catch (AggregateException x) {
                var innerException = x.Flatten();
                var message = string.Empty;
                var reportingException = innerException.InnerExceptions.FirstOrDefault(e => e is ReportingException);
                if (reportingException != null) {
                    message = reportingException.Message;
                }

                var report = SafeFormatter.Format(
                    ReportingLocalization.Culture,
                    string.Join(" ", ReportingLocalization.FailedToCreateSummaryReport, message),
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
                throw new ReportingException(
                    report,
                    innerException);
            }
        }

        /// <summary>
        /// Get a core report for repositories.
        /// </summary>
        /// <returns>Repository report.</returns>
        public RepositoryReport GetCoreRepositoryReportData(RepositoryReportRequest request)
        {
            // Only the request's repository ids are used; null or empty ids give a report on every
            // repository.
            return GetRepositoryReportData(request.RepositoryIds);
        }

        /// <summary>
        /// Gets a repository report data from the core.
        /// </summary>
        /// <param name="settings">Settings for filtering repositories in report.</param>
        /// <param name="startTime">Utc start time of data to search.</param>
        /// <param name="endTime">Utc end time of data to search.</param>
        /// <returns>Repository report.</returns>
        public RepositoryReport GetRepositoryReportData(RepositoryReportSettings settings, DateTime startTime, DateTime endTime)
        {
            // Delegates with the settings' repository ids, so null or empty ids give all
            // repositories.
            return GetRepositoryReportData(settings.RepositoryIds);
        }

        /// <summary>
        /// Creates a job summary report with provided request.
        /// </summary>
        /// <param name="request">Data to filter jobs when creating a report.</param>
        /// <returns>Job summary report item.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Job Summary report involves many data types by design and purpose. This does not reduce maintability.")]
        public JobSummaryReportItem GetJobSummaryReport(JobSummaryReportRequest request)
        {
            _logger.Debug("Creating a job summary report");

            try
            {
                // Starts empty so that when no storage query runs, the report still carries an
                // empty agent collection.
                var agentsSummary = Enumerable.Empty<AgentJobsSummary>();

                // When this request flag is false, no agents or jobs are looked up at all.
                if (request.IsRequestToMongoDbNeeded)
                {
                    // Null or empty AgentIds selects every agent; ids not present in AllAgents are
                    // dropped.
                    var agentInfos = this.GetAgentInfos(request.AgentIds);
                    var agentIds = agentInfos.Select(x => x.Id).ToList();
                    // Guid.Empty joins the agent id filter when no agent ids were given or when
                    // they include Guid.Empty; this goes together with the Core job kind flag in
                    // the filter below.
                    var isCoreJobs = request.AgentIds.IsNullOrEmpty() || request.AgentIds.Contains(Guid.Empty);
                    if(isCoreJobs)
                    {
                        agentIds.Add(Guid.Empty);
                    }

                    // Limits results to this core only, to both agent and core job kinds, to the
                    // chosen ids and to the request window; a null JobTypes becomes an empty list.
                    var filtering = new JobInfoFilterParameters
                    {
                        CoreIds = this._applicationIdService.CoreId.WrapToList(),
                        JobKindFlags = BackgroundJobKindFlags.Agent | BackgroundJobKindFlags.Core,
                        AgentsIds = agentIds,
                        JobTypes = request.JobTypes ?? new List<BackgroundJobType>(),
                        MinStartTime = request.StartTime,
                        MaxStartTime = request.EndTime
                    };
                    var data = this._reportsStorageService.GetJobsSummaryByAgentId(filtering);

                    // Each storage entry is keyed by id. A key that matches no listed agent passes
                    // null, so that entry gets job statistics only.
                    agentsSummary =
                        data.Select(
                            x =>
                            this.CreateAgentJobSummary(
                                agentInfos.FirstOrDefault(i => i.Id == x.Key),
                                x.Value));
                }

                var jobSummaryInAgentContext = new AgentJobsSummaryCollection(agentsSummary);
                var job = new JobSummaryReportItem
                {
                    CoreDisplayName = this._coreSettingsService.ReadConfiguration().DisplayName,
                    JobSummaryInAgentContext = jobSummaryInAgentContext
                };

                return job;
            }
            catch (Exception ex)
            {
                // Any failure, including one from storage or settings, is logged and wrapped in a
                // ReportingException with the localized job summary failure text, keeping the
                // original as the inner exception.
                _logger.Debug("Creating a job summary report failed. Error message: {0}", ex.Message);
                throw new ReportingException(ReportingLocalization.FailedToCreateJobSummaryReport, ex);
            }
        }

        /// <summary>
        /// Builds one agent's job summary. For a null agent only JobsSummary is set, and the
        /// display name and protected volumes stay unset.
        /// </summary>
        private AgentJobsSummary CreateAgentJobSummary(AgentInfo agentInfo, IEnumerable<ExtendedJobStatistic> data)
        {
            var agentJobsSummary = new AgentJobsSummary
            {
                JobsSummary = new JobsStatisticCollection(data)
            };
            if (agentInfo != null)
            {
                // Volume images from every recovery point, newest first, feed the base image
                // fallback when the agent is no longer known.
                var recoveryPoints =
                this._recoveryPointsProvider.QueryRecoveryPoints(agentInfo.Id)
                    .Values.SelectMany(rp => rp.VolumeImages)
                    .OrderByDescending(x => x.UtcCreatedTimestamp).ToList();

                agentJobsSummary.AgentDisplayName = agentInfo.DisplayName;
                agentJobsSummary.ProtectedVolumes = this.GetProtectedVolumes(agentInfo, recoveryPoints);
            }

            return agentJobsSummary;
        }

        /// <summary>
        /// Gets a repository report data from the core.
        /// </summary>
        /// <param name="repositoryIds">
        /// The ids of the repositories for which we have to create a report. 
        /// If <see langword="null"/> or empty, creates a report for all repositories.
        /// </param>
        /// <returns>Repository report.</returns>
        private RepositoryReport GetRepositoryReportData(IList<Guid> repositoryIds = null)
        {
            // Each of the three lists is filled only with its own repository kind and sorted by
            // Name.
            var report = new RepositoryReport();
            var dvmRepositoryReportCollection = new DvmRepositoryReportCollection();
            var o3eRepositoryReportCollection = new O3ERepositoryReportCollection();
            var o3eDrRepositoryReportCollection = new O3ERepositoryReportCollection();
            // Null or empty ids take every repository from the provider's three typed
            // dictionaries.
            if (repositoryIds == null || !repositoryIds.Any()) {
                report.DvmRepositoryReports.AddRange(
                    this._repositoriesProvider.DvmRepositories.Values.Select(MakeDvmRepositoryReportItem)
                        .OrderBy(r => r.Name));
                report.O3ERepositoryReports.AddRange(
                    this._repositoriesProvider.O3ERepositories.Values.Select(MakeO3EDRRepositoryReportItem)
                        .OrderBy(r => r.Name));
                report.O3EPhantomRepositoryReports.AddRange(
                    this._repositoriesProvider.O3EPhantomRepositories.Values.Select(MakeO3EPhantomRepositoryReportItem)
                        .OrderBy(r => r.Name));
            } else {
                // Ids missing from AllRepositories are skipped. Duplicate ids add duplicate items,
                // and a repository implementing more than one of the interfaces lands in each
                // matching list.
                foreach (var repositoryId in repositoryIds)
                {
                    IRepository repository;
                    if (this._repositoriesProvider.AllRepositories.TryGetValue(repositoryId, out repository)) {
                        var dvmRepository = repository as IDvmRepository;
                        if (dvmRepository != null) {
                            dvmRepositoryReportCollection.Add(MakeDvmRepositoryReportItem(dvmRepository));
                        }
                        var o3eDrRepository = repository as IO3ERepository;
                        if (o3eDrRepository != null) {
                            o3eRepositoryReportCollection.Add(MakeO3EDRRepositoryReportItem(o3eDrRepository));
                        }
                        var o3ePhantomRepository = repository as PhantomContracts.IO3ERepository;
                        if (o3ePhantomRepository != null) {
                            // Phantom items collected here are later copied into
                            // O3EPhantomRepositoryReports.
                            o3eDrRepositoryReportCollection.Add(MakeO3EPhantomRepositoryReportItem(o3ePhantomRepository));
                        }
                    }
                }
                report.DvmRepositoryReports.AddRange(dvmRepositoryReportCollection.OrderBy(r => r.Name));
                report.O3ERepositoryReports.AddRange(o3eRepositoryReportCollection.OrderBy(r => r.Name));
                report.O3EPhantomRepositoryReports.AddRange(o3eDrRepositoryReportCollection.OrderBy(r => r.Name));
            }

            return report;
        }

        /// <summary>
        /// Copies the repository's info and its compression ratio into a report item; phantom
        /// repositories produce the same item type through the next method.
        /// </summary>
        private static O3ERepositoryReportItem MakeO3EDRRepositoryReportItem(IO3ERepository repository) {
            O3ERepositoryReportItem item = new O3ERepositoryReportItem {
                RepositoryId = repository.RepositoryInfo.Id,
                Name = repository.RepositoryInfo.DisplayName,
                Server = repository.RepositoryInfo.HostName,
                FreeSpace = repository.RepositoryInfo.FreeSpace,
                Size = repository.RepositoryInfo.TotalSize,
                CompressionRatio = repository.Statistics.CompressionRatio
            };
            return item;
        }

        private static O3ERepositoryReportItem MakeO3EPhantomRepositoryReportItem(PhantomContracts.IO3ERepository repository) {
            O3ERepositoryReportItem item = new O3ERepositoryReportItem
                                           {
                RepositoryId = repository.RepositoryInfo.Id,
                Name = repository.RepositoryInfo.DisplayName,
                Server = repository.RepositoryInfo.HostName,
                FreeSpace = repository.RepositoryInfo.FreeSpace,
                Size = repository.RepositoryInfo.TotalSize,
                CompressionRatio = repository.Statistics.CompressionRatio
                                           };
            return item;
        }

        /// <summary>
        /// Copies the capacity figures and adds one path item per repository file, in the order the
        /// files are enumerated.
        /// </summary>
        private static DvmRepositoryReportItem MakeDvmRepositoryReportItem(IDvmRepository dvmRepository) {
            var dvmRepositoryReportItem = new DvmRepositoryReportItem
            {
                RepositoryId = dvmRepository.Id,
                Name = dvmRepository.Name,
                CompressionRatio = dvmRepository.Statistics.CompressionRatio,
                TotalAvailable = dvmRepository.TotalAvailable,
                TotalCapacity = dvmRepository.TotalCapacity
            };
            dvmRepositoryReportItem.RepositoryPathCollection.AddRange(
                dvmRepository.Files.Select(MakeRepositoryPathItem));

            return dvmRepositoryReportItem;
        }

        /// <summary>
        /// Trims surrounding whitespace from both paths; the size is copied unchanged.
        /// </summary>
        private static RepositoryPath MakeRepositoryPathItem(IRepositoryFile x) {
            return new RepositoryPath
                   {
                DataPath = x.Specification.DataPath.Trim(),
                MetadataPath = x.Specification.MetadataPath.Trim(),
                Size = x.Specification.Size
                   };
        }

        /// <summary>
        /// Creates messages for all agents.
        /// </summary>
        /// <param name="request">Request which contain ids for agents.</param>
        /// <returns>Collection of agent report items.</returns>
        private IEnumerable<AgentReportItem> CreateAgentReports(SummaryReportRequest request)
        {
            // Agents are resolved first, so statistics are requested only for agents that exist in
            // AllAgents.
            var agentInfos = this.GetAgentInfos(request.AgentIds);
            var agentIds = agentInfos.Select(x => x.Id).ToList();
            // Create a dictionary of agent id's and agent statistics to be able to set agent's statistics by agent id.
            var agentsStatistics = GetAgentsStatistics(agentIds, request.StartTime, request.EndTime);

            // The indexer cannot miss because GetAgentsStatistics adds an empty statistic for each
            // id absent from storage. The Select is lazy, so each agent report is built when the
            // sequence is enumerated.
            var agents = agentInfos.Select(agentInfo => this.CreateAgentReport(agentInfo, agentsStatistics[agentInfo.Id], request.StartTime, request.EndTime));
                
            return new AgentReportCollection(agents);
        }

        private List<AgentInfo> GetAgentInfos(IEnumerable<Guid> agentIds)
            {
            List<Guid> ids = agentIds != null ? agentIds.ToList() : new List<Guid>();
            // An empty id list means every agent in AllAgents; otherwise only listed agents are
            // returned, so unknown ids vanish without error.
            return ids.Any() ?
                       this._agentsProvider.AllAgents.Values.Where(agent => ids.Contains(agent.Id)).Select(x => x.GetInfo()).ToList() :
                       this._agentsProvider.AllAgents.Values.Select(x => x.GetInfo()).ToList();
        }

        /// <summary>
        /// Queries this core's agent-kind jobs in the given window, then pads the result so every
        /// requested id has an entry. For example, ids A, B and C with stored statistics only for A
        /// yield A's statistic plus new empty JobStatistic objects for B and C.
        /// </summary>
        private IDictionary<Guid, JobStatistic> GetAgentsStatistics(IList<Guid> agentIds, DateTime startTime, DateTime endTime) {
            var filtering = new JobInfoFilterParameters
                            {
                            CoreIds = this._applicationIdService.CoreId.WrapToList(),
                            JobKindFlags = BackgroundJobKindFlags.Agent,
                            AgentsIds = agentIds,
                            MaxStartTime = endTime,
                            MinStartTime = startTime
                            };
            // Retrieve report for agent jobs
            var agentJobStatistic = this._reportsStorageService.GetJobsStatisticByAgentId(filtering);
            // Give agents without any stats an empty statistic
            IEnumerable<Guid> agentsWithoutStats = agentIds.Except(agentJobStatistic.Keys);
            agentsWithoutStats.ForEach(agentId => agentJobStatistic.Add(agentId, new JobStatistic()));
            return agentJobStatistic;
        }
        
        /// <summary>
        /// Creates an agent report.
        /// </summary>
        /// <param name="agentInfo">Agent for report.</param>
        /// <param name="jobStatistic">the Agent's job statistics.</param>
        /// <param name="startTime">the start of the time frame to include protected volumes, inclusive</param>
        /// <param name="endTime">the end of the time frame to include protected volumes, inclusive</param>
        /// <returns>Agent report object.</returns>
        private AgentReportItem CreateAgentReport(AgentInfo agentInfo, JobStatistic jobStatistic, DateTime startTime, DateTime endTime)
        {
            // Collects the volume images of every recovery point, newest first; this order makes
            // First() in the version and key fallbacks pick the newest image.
            var recoveryPoints = this._recoveryPointsProvider.QueryRecoveryPoints(agentInfo.Id)
                    .Values.SelectMany(rp => rp.VolumeImages)
                    .OrderByDescending(x => x.UtcCreatedTimestamp).ToList();
            // Both bounds are inclusive, so an image stamped exactly at startTime or endTime
            // counts.
            var protectedVolumesInDateFilter =
                recoveryPoints.Where(x => startTime <= x.UtcCreatedTimestamp && x.UtcCreatedTimestamp <= endTime).ToList();

            // Core and virtual machine agents get no version. Other agents use the known agent's
            // last known version, falling back to the newest image's metadata version.
            var agentVersion = agentInfo.AgentType == AgentType.Core || agentInfo.AgentType == AgentType.VirtualMachine ? null : this.GetAgentVersion(agentInfo.Id, recoveryPoints);
            var volumes = this.GetProtectedVolumes(agentInfo, recoveryPoints);
            // Change rates and TotalProtectedSpaceInDatePeriod use only images inside the window,
            // while TotalProtectedSpace sums every image.
            var meanAndMedianChangeRate = CalculateMeanAndMedianChangeRate(protectedVolumesInDateFilter);

            var report = new AgentReportItem
            {
                AgentId = agentInfo.Id,
                DisplayName = agentInfo.DisplayName,
                ProtectedVolumes = volumes.Any() ? volumes.Aggregate((curr, next) => string.Format(CultureInfo.InvariantCulture, "{0}, {1}", curr, next)) : string.Empty,
                ProtectedVolumesList = volumes,
                TotalProtectedSpaceInDatePeriod = CalculateVolumeImagesTotalSize(protectedVolumesInDateFilter),
                TotalProtectedSpace = CalculateVolumeImagesTotalSize(recoveryPoints),
                MeanChangeRate = meanAndMedianChangeRate.Item1,
                MedianChangeRate = meanAndMedianChangeRate.Item2,
                JobsStatistic = jobStatistic,
                EncryptionKeyId = this.GetEncryptionKeyId(agentInfo.Id, recoveryPoints),
                AgentVersion = agentVersion
            };

            return report;
        }

        /// <summary>
        /// Turns a null or empty name list into an empty StringCollection, so callers never receive
        /// null.
        /// </summary>
        private StringCollection GetProtectedVolumes(AgentInfo agentInfo, IList<IVolumeImage> volumeImages)
        {
            var volumeNames = GetAgentProtectedVolumes(agentInfo.Id, volumeImages);
            return volumeNames != null && volumeNames.Any()
                       ? new StringCollection(volumeNames.ToList())
                       : new StringCollection();
        }

        /// <summary>
        /// A known agent's LastKnownVersion wins. If it is null or the agent is unknown, the first
        /// image's metadata version is used; with no images or no metadata the result is null.
        /// </summary>
        private Version GetAgentVersion(Guid agentId, IList<IVolumeImage> volumeImages)
        {
            IAgent agent;
            Version agentVersion = null;
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                agentVersion = agent.LastKnownVersion;
            }

            if (agentVersion == null)
            {
                var metadata = volumeImages.Any() ? volumeImages.First().Metadata : null;
                agentVersion = metadata != null ? metadata.Version : null;
            }

            return agentVersion;
        }
        
        /// <summary>
        /// For a known agent, names come from its protection groups, using DisplayName or else
        /// GuidName, then sorted and deduplicated. Otherwise names come from base images only: with
        /// no images the result is null, and images without a base image give an empty list.
        /// </summary>
        private List<string> GetAgentProtectedVolumes(Guid agentId, IList<IVolumeImage> volumeImages)
        {
            IAgent agent;
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                var protection = agent.Configuration.OfProtection.Get();

                return
                    protection.ProtectionGroups
                        .SelectMany(pg => pg.VolumeNames)
                        .Select(volume => volume.DisplayName ?? volume.GuidName)
                        .OrderBy(x => x)
                        .Distinct()
                        .ToList();
            }

            return volumeImages.Any()
                       ? volumeImages.Where(x => x.IsBaseImage)
                             .Select(x => x.VolumeDisplayName)
                             .OrderBy(x => x)
                             .Distinct()
                             .ToList()
                       : null;
        }

        /// <summary>
        /// A known agent's EncryptionKeyId is returned even when it is null; only an unknown agent
        /// falls back to the first image's key, and null results when there are no images.
        /// </summary>
        private string GetEncryptionKeyId(Guid agentId, IList<IVolumeImage> agentVolumeImages)
        {
            var agent = this._agentsProvider.AllKnownAgents.GetValueOrDefault(agentId);
            return agent != null ? agent.EncryptionKeyId : agentVolumeImages.Any() ? agentVolumeImages.First().EncryptionKeyId : null;
        }

        /// <summary>
        /// Sums image sizes starting from a ulong seed of 0, so an empty sequence gives 0.
        /// </summary>
        private static ulong CalculateVolumeImagesTotalSize(IEnumerable<IVolumeImage> images)
        {
            return images.Aggregate<IVolumeImage, ulong>(0, (working, next) => working + next.Size);
        }

        /// <summary>
        /// Base images are skipped; differential image sizes are summed per UTC calendar day, and
        /// the mean and median are taken over those daily totals. For example, daily totals of 100,
        /// 200 and 400 give a mean of 700 / 3 = 233 by integer division and a median of 200.
        /// </summary>
        private static Tuple<ulong, ulong> CalculateMeanAndMedianChangeRate(IEnumerable<IVolumeImage> images)
        {
            var differentialImagesByDate = new Dictionary<int, ulong>();
            foreach (var image in images)
            {
                if (image.IsBaseImage)
                {
                    continue;
                }
                // The key is year * 1000 + day of year. Day of year is at most 366, so keys from
                // different years never collide; day 45 gives year * 1000 + 45.
                var key = image.UtcCreatedTimestamp.Year * 1000 + image.UtcCreatedTimestamp.DayOfYear;
                if (!differentialImagesByDate.ContainsKey(key))
                {
                    differentialImagesByDate.Add(key, image.Size);
                }
                else
                {
                    differentialImagesByDate[key] += image.Size;
                }
            }

            var values = differentialImagesByDate.Values;
            var valCount = values.Count;
            // With no differential images there are no days, so both rates are 0 and no division
            // by zero occurs.
            if (valCount == 0)
            {
                return new Tuple<ulong, ulong>(0, 0);
            }

            // Integer division truncates the mean toward zero.
            var mean = values
                .Aggregate<ulong, ulong>(0, (working, next) => working + next) / (ulong)valCount;
            return new Tuple<ulong, ulong>(mean, Median(values));
        }

        /// <summary>
        /// Returns the median of a sequence of unsigned integers.
        /// </summary>
        /// <param name="sequence">A collection of unsigned intergers</param>
        /// <returns>The median value of the series</returns>
        private static ulong Median(IEnumerable<ulong> sequence)
        {
            // Sorts the values; an odd length takes the middle element, and an even length
            // averages the two middle ones with integer division. For example, 10, 40, 20, 30
            // sorts to 10, 20, 30, 40, the midpoint is 2, and the median is (30 + 20) / 2 = 25;
            // the values 1 and 2 give 1.
            var arr = sequence.OrderBy(x => x).ToArray();
            // An empty sequence returns 0 instead of indexing into an empty array.
            if (!arr.Any())
            {
                return 0;
            }
            var midpoint = arr.Length / 2;
            var median = arr.Length % 2 != 0 ? arr[midpoint] : (arr[midpoint] + arr[midpoint-1])/2;

            return median;
        }
    }
}
