/*
 * Holds the shared state of a storage repository (mount status, frozen flag, configuration and
 * cached native statistics) and leaves the storage-specific work to subclasses through abstract
 * members. Setting Status first notifies local RepositoryStatusChanged subscribers and then emits
 * a generated event; a failing subscriber is logged and does not stop the generated event. Native
 * statistics are fetched through GetNativeStatistics under a lock, at most once per
 * StatisticsRefreshSeconds and only while mounted; otherwise the last cached value is returned.
 * GetInfo refreshes repository info before filling summary, optimization and statistics data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Repositories
{
    public abstract class RepositoryBase<TStatistics, TConfiguration> : IRepository, IDisposable
    {
        #region Private members
        private readonly IEventGenerator _eventGenerator;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Marked volatile so the Status getter on any thread reads the most recently written value
        /// without taking a lock.
        /// </summary>
        private volatile RepositoryStatus _status;
        /// <summary>
        /// Time of the last successful statistics fetch. DateTime.MinValue means the cache counts
        /// as stale, so the next refresh fetches again.
        /// </summary>
        private DateTime _statisticsLastUpdate;

        /// <summary>
        /// Holds default(TStatistics) until the first successful fetch in RefreshStatistics.
        /// </summary>
        private TStatistics _nativeStatistics;
        private TConfiguration _configuration;
        /// <summary>
        /// Guards _statisticsLastUpdate and _nativeStatistics so RefreshStatistics and
        /// ForceStatisticsRefresh do not interleave.
        /// </summary>
        private readonly object _statisticsUpdateLock = new object();

        #endregion

        #region ctor
        protected RepositoryBase(IEventGenerator eventGenerator, IConfigurationService configurationService, TConfiguration configuration) {
            _status = RepositoryStatus.NotMounted;
            _statisticsLastUpdate = DateTime.MinValue;

            _eventGenerator = eventGenerator;
            _configurationService = configurationService;
            _configuration = configuration;
        }
        #endregion

        #region Public properties
        public abstract string Name { get; }
        public abstract Guid Id { get; }
        public abstract ulong TotalCapacity { get; }
        public abstract ulong TotalAvailable { get; }
        public abstract double PercentFreeSpace { get; }
        public abstract double PercentUsedSpace { get; }
        public abstract RepositoryType RepositoryType { get; }
        public abstract RepositoryStats Statistics { get; }
        public abstract bool EnableDedupe { get; }
        public abstract bool EnableCompression { get; }
        public abstract bool SupportsEncryption { get; }

        public TConfiguration Configuration
        {
            get { return _configuration; }
            protected set
            {
                // The field is assigned before UpdateConfiguration runs because that method
                // persists the value read back through Configuration, so the new value is the one
                // written.
                _configuration = value;
                UpdateConfiguration();
            }
        } 

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
        public RepositoryStatus Status
        {
            get { return _status; }
            set
            {
                // An assignment with an unchanged value returns here, so no log line, callback or
                // generated event is produced.
                if (_status == value)
                {
                    return;
                }

                _status = value;

                _logger.Debug("Repository {0} status changed to {1}", Name, _status);
                // A throwing subscriber is caught here so that the generated event below is still
                // emitted after the callbacks fail.
                try
                {
                    OnRepositoryStatusChanged(new RepositoryStatusChangedEventArgs { RepositoryName = Name, RepositoryId = Id, NewStatus = _status });
                }
                catch (Exception exception)
                {
                    _logger.WarnException(exception, "Failed to process all callbacks from repository status changed event.");
                }

                EventGenerator.GenerateEvent<RepositoryStatusChangedEvent, RepositoryStatusChangedEventDetailsInfo>(new RepositoryStatusChangedEventDetailsInfo(Id, Name, _status, RepositoryType));
            }
        }

        public bool IsFrozen
        {
            get { return GetStatusFrozen(); }
            set
            {
                // Compares against the subclass-reported state, so no event is raised when the
                // requested state already holds. The event then carries the requested value and
                // does not re-read the state.
                if (IsFrozen == value)
                {
                    return;
                }

                SetStatusFrozen(value);
                
                _eventGenerator.GenerateEvent<RepositoryFrozenStatusChangedEvent, RepositoryFrozenStatusChangedEventDetailsInfo>(new RepositoryFrozenStatusChangedEventDetailsInfo(Id, Name, value, RepositoryType));                
            }
        }

        public virtual bool IsReplicationOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Set by subclasses. PopulateRepositorySummaryInfo only reports it while Status is
        /// Corrupted.
        /// </summary>
        public Exception ErrorDetails { get; protected set; }
        
        public event EventHandler<RepositoryStatusChangedEventArgs> RepositoryStatusChanged;
        #endregion

        #region protected properties
        protected IEventGenerator EventGenerator
        {
            get { return _eventGenerator; }
        }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "The property is based on the method")]        
        protected TStatistics NativeStatistics
        {
            // Reading this property may trigger a fetch. When the repository is not mounted, or
            // the cache is still fresh, the previous value comes back unchanged.
            get
            {
                RefreshStatistics(false);
                return _nativeStatistics;
            }
        }

        protected abstract int StatisticsRefreshSeconds { get; }
        #endregion

        #region Public methods

        /// <summary>
        /// RefreshRepositoryInfo runs first so that the summary and optimization data read
        /// refreshed values. Stats comes from the subclass's Statistics property.
        /// </summary>
        public RepositoryInfo GetInfo()
        {
            var repositoryInfo = new RepositoryInfo();
            RefreshRepositoryInfo();
            PopulateRepositorySummaryInfo(repositoryInfo);
            PopulateRepositoryOptimizationInfo(repositoryInfo);
            repositoryInfo.Stats = Statistics;            
            return repositoryInfo;
        }

        /// <summary>
        /// Unlike GetInfo, this skips RefreshRepositoryInfo, so the values are whatever the
        /// properties currently report.
        /// </summary>
        public RepositorySummaryInfo GetSummaryInfo()
        {
            var repositoryInfo = new RepositorySummaryInfo();
            PopulateRepositorySummaryInfo(repositoryInfo);
            return repositoryInfo;
        }

        public void UpdateConfiguration()
        {
            // The repository Id string is the setting key, so each repository keeps exactly one
            // stored configuration.
            _configurationService.WriteSingleSetting(Id.ToString(), Configuration);
        }

        public abstract void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress);

        public void Mount()
        {
            // Mounts with a default job request and a progress callback that ignores all reports.
            Mount(new MountRepositoryJobRequest(), (_,__) => { });
        }

        public abstract void Unmount();

        public abstract void VerifyRepositoryLocations();

        public abstract void VerifyRecoveryPointsFileSystem();

        #region Dispose and Finalize

        public void Dispose()
        {
            // Cleanup belongs to the subclass through Dispose(bool). Finalization is suppressed
            // once it has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Build Volume Images Methods

        public abstract IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters);

        public abstract IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(VolumeImageBuilderParametersDirectToTarget builderParameters);

        public abstract IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea);
        #endregion

        public abstract string GetAgentDisplayName(Guid agentId);
        public abstract T ReadAgentCustomMetadata<T>(Guid agentId, string name);
        public abstract void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value);

        public abstract IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck);

        #endregion

        #region Protected Methods

        /// <summary>
        /// Indicates if the repository is frozen.
        /// </summary>
        /// <returns>
        /// True - the repository is frozen. 
        /// False - the repository is not frozen.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "ok")]
        protected abstract bool GetStatusFrozen();

        /// <summary>
        /// Sets the status frozen of the repository.
        /// </summary>
        /// <param name="value">True - to forze the repository, False - to unforze it.</param>
        protected abstract void SetStatusFrozen(bool value);

        protected abstract void Dispose(bool disposing);
        #endregion

        protected abstract void PopulateRepositoryOptimizationInfo(RepositoryInfo repositoryInfo);

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Could be expensive")]
        protected abstract TStatistics GetNativeStatistics();

        protected virtual void RefreshRepositoryInfo()
        {

        }

        /// <summary>
        /// Returns true only when a new non-null value was fetched and the timestamp advanced. For
        /// example, with StatisticsRefreshSeconds = 60 and a last update 30 seconds ago, the
        /// timestamp is later than now minus 60 s and the method returns false. After 61 seconds it
        /// fetches.
        /// </summary>
        protected virtual bool RefreshStatistics(bool forceRefresh)
        {
            lock (_statisticsUpdateLock)
            {
                if (!forceRefresh && _statisticsLastUpdate > DateTime.Now.AddSeconds(-StatisticsRefreshSeconds))
                {
                    return false;
                }

                // The mount check happens inside the lock. A repository that is not mounted keeps
                // its old cached data and old timestamp.
                if (Status != RepositoryStatus.Mounted)
                {
                    _logger.Trace("Repository is not mounted, will use old data");
                    return false;
                }

                _nativeStatistics = GetNativeStatistics();
                // The field has already been overwritten, so a null result leaves the cache null.
                // Because the timestamp does not advance, the next call tries again.
                if (_nativeStatistics == null)
                {
                    return false;
                }

                _statisticsLastUpdate = DateTime.Now;
                return true;
            }
        }

        /// <summary>
        /// Resetting the timestamp to MinValue makes the next RefreshStatistics call fetch
        /// regardless of age, provided the repository is mounted.
        /// </summary>
        protected void ForceStatisticsRefresh()
        {
            lock (_statisticsUpdateLock)
            {
                _statisticsLastUpdate = DateTime.MinValue;
            }
        }

        protected virtual void PopulateRepositorySummaryInfo(RepositorySummaryInfo repositorySummary)
        {
            repositorySummary.Id = Id;
            repositorySummary.Size = TotalCapacity;
            repositorySummary.Free = TotalAvailable;
            repositorySummary.Status = Status;
            repositorySummary.RepositoryName = Name;
            repositorySummary.IsRepositoryFrozen = IsFrozen;

            // An error detail is attached only when the repository is Corrupted and a subclass has
            // recorded an exception.
            if (Status == RepositoryStatus.Corrupted && ErrorDetails != null)
            {
                repositorySummary.ErrorDetail = ExceptionBeautifier.CreateServerErrorForException(ErrorDetails);
            }
        }

        #region private methods
        private void OnRepositoryStatusChanged(RepositoryStatusChangedEventArgs e)
        {
            if (RepositoryStatusChanged != null)
            {
                RepositoryStatusChanged(this, e);
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// A static field in a generic class exists once per closed generic type, so each
        /// TStatistics/TConfiguration combination gets its own logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        #endregion
    }
}
