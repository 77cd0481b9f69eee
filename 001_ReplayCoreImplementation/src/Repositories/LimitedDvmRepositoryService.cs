/*
 * Enforces the product's version limitations on top of the normal DVM repository service. Each
 * overridden operation checks the limits only when the repository limitations are enabled, then
 * hands off to the base implementation. There are three checks: whether network locations are
 * allowed, how many protection repositories may exist, and how large all repositories may be in
 * total. Each violation raises ApplianceRestrictionException, which is logged as a warning naming
 * the product alias and then rethrown. Because the checks run first, a violation stops the call
 * before any base logic runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Subclass of DvmRepositoryService that adds limit checks to repository creation, attachment,
    /// file changes, path changes and configuration restore, and otherwise relies on the base
    /// behaviour.
    /// </summary>
    [RestoreAfter(typeof(ILicenseService))]
    [BackupConfigurationName(typeof(DvmRepositoryService))]
    public class LimitedDvmRepositoryService : DvmRepositoryService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Source of the current limits, namely the enabled flag, network permission, repository
        /// count and maximum total size. VersionLimitation is read again on every check rather than
        /// cached.
        /// </summary>
        private readonly IVersionLimitationManager _versionLimitationManager;
        /// <summary>
        /// Supplies the current total size of eligible repositories and the size of phantom
        /// repositories, which the size checks add to the new or changed sizes.
        /// </summary>
        private readonly IRepositorySizeCalculator _capacityUsageCalculator;

        /// <summary>
        /// Forwards every dependency except the limitation manager and size calculator to the base
        /// constructor. Note that the base expects the events raiser before the event generator,
        /// unlike this parameter list.
        /// </summary>
        public LimitedDvmRepositoryService(
            IConfigurationService configurationService,
            IDedupeVolumeManager dedupeVolumeManager,
            IDvmRepositoryFactory repositoryFactory,
            INetworkShareMapper networkShareMapper,
            IServicesConfigurationBackupContainerFactory servicesConfigurationBackupContainerFactory,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
            IIOFacade ioFacade,
            IDvmRepositoryConfigurationReaderWriter repositoryConfigurationReaderWriter,
            IWhiteLabelingService whiteLabelingService,
            IRepositoriesStorage repositoriesStorage,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            IRepositoryServiceEventsRaiser repositoryServiceEventsRaiser,
            IVersionLimitationManager versionLimitationManager,
            ICoreSettingsService coreSettingsService,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory,
            IWin32 win32,
            IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IRepositorySizeCalculator capacityUsageCalculator)
            : base(
            configurationService,
            dedupeVolumeManager,
            repositoryFactory,
            networkShareMapper,
            servicesConfigurationBackupContainerFactory,
            repositoryServiceValidationHelper,
            ioFacade,
            repositoryConfigurationReaderWriter,
            whiteLabelingService,
            repositoriesStorage,
            repositoriesMaintenanceManager,
            backgroundJobService,
            repositoryServiceEventsRaiser,
            eventGenerator,
            coreSettingsService,
            freeSpaceRetrieverFactory,
            win32,
            agentsProvider,
            recoveryPointsProvider)
        {
            _versionLimitationManager = versionLimitationManager;
            _capacityUsageCalculator = capacityUsageCalculator;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It should be complex")]
        public override void AddExistentRepositories(RepositoryConfigurations repositoryConfigurations)
        {
            // When limitations are disabled, none of the checks below run and the call goes
            // straight to the base implementation.
            if (_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                // The null check only happens on the limited path; with limitations disabled a
                // null argument goes to the base unchecked.
                if (repositoryConfigurations == null) throw new ArgumentNullException("repositoryConfigurations", RepositoriesLocalization.RepositoryConfigurationsIsNull);

                if (repositoryConfigurations.HasConfigurations)
                {
                    // repoQueue collects incoming repositories whose ids are not yet stored, and
                    // changedAllPurposeRepositories collects those that replace stored ones. Both
                    // count towards the size limit, but only new ones count towards the repository
                    // count.
                    var repoQueue = new List<RepositoryConfiguration>();
                    var changedAllPurposeRepositories = new List<RepositoryConfiguration>();

                    foreach (var repo in repositoryConfigurations.RepositoryConfigurationsCollection)
                    {
                        try
                        {
                            // The network check covers every incoming repository, including
                            // replication-only ones, and the first repository with a network file
                            // fails the whole call.
                            ThrowIfNetworkPathsNotAllowed(repo.FileConfigurations.Any(x => x.Specification.IsNetworkSpecification));
                        }
                        catch (ApplianceRestrictionException ex)
                        {
                            _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                                "Identified an attempt to open a repository on network share or NAS when this is not allowed for this {0}",
                                _versionLimitationManager.VersionLimitation.ProductAlias));
                            throw;
                        }

                        // Replication-only repositories are excluded from both the count and the
                        // size calculations.
                        if (!repo.Specification.IsReplicationOnlyRepository())
                        {
                            if (RepositoriesStorage.DvmRepositories.ContainsKey(repo.Id))
                            {
                                changedAllPurposeRepositories.Add(repo);
                            }
                            else
                            {
                                repoQueue.Add(repo);
                            }
                        }
                    }

                    try
                    {
                        // The count check runs only if at least one new repository is being added.
                        // For example, with 2 stored protection repositories, 2 new ones and a
                        // limit of 3, the total of 4 throws.
                        if (repoQueue.Any())
                        {
                            ThrowIfNumberOfReposExceeded(RepositoriesStorage.AllProtectionRepositories.Count + repoQueue.Count);
                        }
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to open more repositories than is allowed for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }

                    if (repoQueue.Any() || changedAllPurposeRepositories.Any())
                    {
                        var newReposSizes = repoQueue.SelectMany(r => r.FileConfigurations).Select(s => s.Specification.Size).ToList();
                        // Aggregate without a seed throws on an empty sequence, so the Any() guard
                        // returns 0 instead. This pattern repeats throughout the class.
                        var sumSizeOfNewRepos = newReposSizes.Any() ? newReposSizes.Aggregate((sum, x) => sum + x) : 0;

                        // Sums the files of stored, non-replication-only repositories that are not
                        // being replaced in this call. Replaced repositories are handled
                        // separately below so their files are not counted twice.
                        var SizeChangedReposSizes = RepositoriesStorage.DvmRepositories.Where(x =>
                                                                changedAllPurposeRepositories.All(c => c.Id != x.Key) &&
                                                                !x.Value.IsReplicationOnly)
                                                            .SelectMany(r => r.Value.Configuration.FileConfigurations)
                                                            .Select(s => s.Specification.Size).ToList();
                        var sumSizeOfNonChangedRepos = SizeChangedReposSizes.Any()
                            ? SizeChangedReposSizes.Aggregate((sum, x) => sum + x)
                            : 0;

                        var sumSizeOfRepos = sumSizeOfNewRepos + sumSizeOfNonChangedRepos;

                        foreach (var repositoryConfiguration in changedAllPurposeRepositories)
                        {
                            try
                            {
                                IDvmRepository alreadyExistingRepo;
                                // For each replaced repository that really exists in storage, the
                                // size it will contribute is estimated from its old and new file
                                // lists.
                                if (RepositoriesStorage.DvmRepositories.TryGetValue(repositoryConfiguration.Id, out alreadyExistingRepo))
                                {

                                    var sizeOfArchivesReposSizes = alreadyExistingRepo.Configuration.FileConfigurations
                                        .Where(f => repositoryConfiguration.FileConfigurations.Any(s => s.Id == f.Id))
                                        .Select(f => f.Specification.Size).ToList();
                                    var sizeOfCommonArchivesRepos = sizeOfArchivesReposSizes.Any()
                                        ? sizeOfArchivesReposSizes.Aggregate((sum, x) => sum + x)
                                        : 0;

                                    var sizeOfAttachedArchivesReposSizes = alreadyExistingRepo.Configuration.FileConfigurations.Select(f => f.Specification.Size).ToList();
                                    var sizeOfAttachedArchivesRepos = sizeOfAttachedArchivesReposSizes.Any()
                                        ? sizeOfAttachedArchivesReposSizes.Aggregate((sum, x) => sum + x)
                                        : 0;

                                    var sizeOfChangedArchivesReposSizes = repositoryConfiguration.FileConfigurations.Select(f => f.Specification.Size).ToList();
                                    var sizeOfChangedArchivesRepos = sizeOfChangedArchivesReposSizes.Any()
                                        ? sizeOfChangedArchivesReposSizes.Aggregate((sum, x) => sum + x)
                                        : 0;


                                    // This equals the new files plus the old files whose ids do
                                    // not appear in the new configuration. Example: stored A=10
                                    // and B=20, incoming A=15 and C=5, so changed=20, attached=30,
                                    // common=10 (old A), giving 40 = 15+5+20. Old B still counts.
                                    sumSizeOfRepos += sizeOfChangedArchivesRepos + sizeOfAttachedArchivesRepos - sizeOfCommonArchivesRepos;
                                }
                            }
                            catch (ApplianceRestrictionException ex)
                            {
                                _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                                    "Identified an attempt to open a repository with size that is not allowed for this {0}.",
                                    _versionLimitationManager.VersionLimitation.ProductAlias));
                                throw;
                            }
                        }

                        // Phantom repository sizes are added on top before the final limit
                        // comparison.
                        var sizeOfPhantomRepos = _capacityUsageCalculator.GetTotalSizeOfPhantomRepositories();
                        ThrowIfReposSizeExceeded(sumSizeOfRepos + sizeOfPhantomRepos);
                    }
                }
            }

            // Runs after all checks pass, or directly when limitations are disabled.
            base.AddExistentRepositories(repositoryConfigurations);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "We need to check all repositories")]
        public override void AppendFiles(IDvmRepository repo, ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // An empty file list skips all checks, including the network check, and goes straight
            // to the base.
            if (fileSpecifications.Any() && _versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                try
                {
                    ThrowIfNetworkPathsNotAllowed(fileSpecifications.Any(x => x.IsNetworkSpecification));
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                        "Identified an attempt to add files located on network share or NAS when this is not allowed for this {0}.",
                        _versionLimitationManager.VersionLimitation.ProductAlias));
                    throw;
                }

                // Files appended to a replication-only repository are still checked for network
                // paths but never for size.
                if (!repo.IsReplicationOnly)
                {
                    try
                    {
                        // The current eligible total is used as the baseline and the new files are
                        // added to it. Here the seed 0UL makes an empty sum safe without an Any()
                        // guard.
                        var sumSizeOfRepos = _capacityUsageCalculator.GetTotalSizeOfAllEligibleRepositories(false);

                        var sumSizeOfNewFiles = fileSpecifications.Select(s => s.Size).Aggregate(0UL, (sum, x) => sum + x);

                        ThrowIfReposSizeExceeded(sumSizeOfRepos + sumSizeOfNewFiles);
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to add files to the repository when the repository size limit is reached for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }
                }
            }

            base.AppendFiles(repo, fileSpecifications);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is ok")]
        public override IDvmRepository CreateNewRepository(RepositorySpecification spec, ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            if (_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                // Computed once because it controls both the count check and the size check below.
                var isReplicationOnly = spec.IsReplicationOnlyRepository();

                if (!isReplicationOnly)
                {
                    try
                    {
                        // Counts the repository being created as one more. With a limit of 3 and 3
                        // existing protection repositories, 4 exceeds it and creation is refused.
                        ThrowIfNumberOfReposExceeded(RepositoriesStorage.AllProtectionRepositories.Count + 1);
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to create a new repository when the limit is reached for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }
                }

                // With no files, only the count check applies. Network and size checks need at
                // least one file specification.
                if (fileSpecifications.Any())
                {
                    try
                    {
                        ThrowIfNetworkPathsNotAllowed(fileSpecifications.Any(x => x.IsNetworkSpecification));
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to create a new repository on network share or NAS when this is not allowed for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }

                    if (!isReplicationOnly)
                    {
                        try
                        {
                            // The projected total is the current eligible total plus all requested
                            // file sizes, e.g. 900 + 150 compared with the allowed maximum.
                            var sumSizeOfNewFiles = fileSpecifications.Any() ? fileSpecifications.Select(f => f.Size).Aggregate((sum, x) => sum + x) : 0;

                            var sumSizeOfRepos = _capacityUsageCalculator.GetTotalSizeOfAllEligibleRepositories(false);

                            ThrowIfReposSizeExceeded(sumSizeOfRepos + sumSizeOfNewFiles);
                        }
                        catch (ApplianceRestrictionException ex)
                        {
                            _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                                "Identified an attempt to create a new repository with size that is not allowed for this {0}.",
                                _versionLimitationManager.VersionLimitation.ProductAlias));
                            throw;
                        }
                    }
                }
            }

            // Reached only when no check threw, or when limitations are disabled.
            var newRepo = base.CreateNewRepository(spec, fileSpecifications);

            return newRepo;
        }

        public override void SetRepositoryFileSpecification(Guid repositoryFileId, RepositoryFileSpecification spec)
        {
            if (_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                try
                {
                    // Only the single new specification is checked for a network location.
                    ThrowIfNetworkPathsNotAllowed(spec.IsNetworkSpecification);
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                        "Identified an attempt to change repository file path to the location on network share or NAS when this is not allowed for this {0}.",
                        _versionLimitationManager.VersionLimitation.ProductAlias));
                    throw;
                }

                try
                {
                    var sumSizeOfRepos = _capacityUsageCalculator.GetTotalSizeOfAllEligibleRepositories(false);

                    // FirstOrDefault on the dictionary returns a default KeyValuePair whose Value
                    // is null when no repository owns the file. This is why the next line tests
                    // Value for null.
                    var repoWithUpdatedFile = RepositoriesStorage.DvmRepositories.FirstOrDefault(r => r.Value.Configuration.FileConfigurations.Any(f => f.Id == repositoryFileId));

                    if (repoWithUpdatedFile.Value != null && !repoWithUpdatedFile.Value.IsReplicationOnly)
                    {
                        var currentRepoFile = repoWithUpdatedFile.Value.Configuration.FileConfigurations.FirstOrDefault(s => s.Id == repositoryFileId);

                        // Replaces the old file's size with the new one in the total. For example,
                        // a total of 900 with the file going from 100 to 150 gives 950. If the
                        // owning repository is unknown or replication-only, the current total is
                        // checked unchanged.
                        sumSizeOfRepos += spec.Size - (currentRepoFile == null ? 0 : currentRepoFile.Specification.Size);
                    }

                    ThrowIfReposSizeExceeded(sumSizeOfRepos);
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                        "Identified an attempt to change repository file path when repository size limit is reached for this {0}.",
                        _versionLimitationManager.VersionLimitation.ProductAlias));
                    throw;
                }
            }

            base.SetRepositoryFileSpecification(repositoryFileId, spec);
        }

        public override void UpdateRepositoriesDirectoriesPaths(Collection<RepositoryDirectory> directories, bool forceIfInvalidPath)
        {
            if (_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                try
                {
                    // Only the network rule applies here, judged by whether any directory is a UNC
                    // path. Count and size are not affected by a path change.
                    ThrowIfNetworkPathsNotAllowed(directories.Any(x => x.IsUncPath));
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                        "Identified an attempt to change repository file path to the location on network share or NAS when this is not allowed for this {0}.",
                        _versionLimitationManager.VersionLimitation.ProductAlias));
                    throw;
                }
            }

            base.UpdateRepositoriesDirectoriesPaths(directories, forceIfInvalidPath);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is ok")]
        protected override IList<RepositoryConfiguration> CreateListOfChangedRepositoryConfigurations(RepositoryConfigurations repositoryConfigurationsFromSettings, RepositoryConfigurations repositoryConfigurations)
        {
            IList<RepositoryConfiguration> changedRepos;

            // Without limitations the base result is returned as is.
            if (!_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsEnabled())
            {
                changedRepos = base.CreateListOfChangedRepositoryConfigurations(repositoryConfigurationsFromSettings, repositoryConfigurations);
            }
            else
            {
                // With limitations enabled, a null or empty incoming configuration set yields an
                // empty list and the base method is not called.
                changedRepos = new List<RepositoryConfiguration>();

                if (repositoryConfigurations != null && repositoryConfigurations.HasConfigurations)
                {
                    changedRepos = base.CreateListOfChangedRepositoryConfigurations(repositoryConfigurationsFromSettings, repositoryConfigurations);

                    // Repositories from settings that the base did not report as changed. Together
                    // with the changed list, they describe the full set that will exist after
                    // restore.
                    var notChangedRepos = repositoryConfigurationsFromSettings.RepositoryConfigurationsCollection.Where(x => changedRepos.All(y => y.Id != x.Id)).ToList();

                    var repositoryConfigurationsThatAreImpacted = new List<RepositoryConfiguration>();
                    var notImpactedNotChangedRepos = new List<RepositoryConfiguration>();

                    // Replication-only repositories from both lists are gathered so they can be
                    // subtracted from the count and excluded from the size sum.
                    repositoryConfigurationsThatAreImpacted.AddRange(changedRepos.Where(c => c.Specification.IsReplicationOnlyRepository()));
                    notImpactedNotChangedRepos.AddRange(notChangedRepos.Where(c => c.Specification.IsReplicationOnlyRepository()));

                    try
                    {
                        // Counts only non-replication-only repositories. For example, 3 changed (1
                        // replication-only) and 2 unchanged (0 replication-only) gives 3+2-1-0 =
                        // 4.
                        ThrowIfNumberOfReposExceeded(notChangedRepos.Count + changedRepos.Count - repositoryConfigurationsThatAreImpacted.Count - notImpactedNotChangedRepos.Count);
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to restore more repositories than is allowed for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }

                    // Unlike the count and size checks, the network check includes
                    // replication-only repositories from both lists.
                    var hasNetworkSpecForFile = changedRepos.Any(r => r.FileConfigurations.Any(f => f.Specification.IsNetworkSpecification)) 
                        || notChangedRepos.Any(r => r.FileConfigurations.Any(f => f.Specification.IsNetworkSpecification));
                    try
                    {
                        ThrowIfNetworkPathsNotAllowed(hasNetworkSpecForFile);
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to restore a repository on network share or NAS when this is not allowed for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }
                    
                    try
                    {
                        // The size is built from the restored set itself rather than from the
                        // current storage total: every file of the non-replication-only changed
                        // and unchanged repositories.
                        var fileSpecs = changedRepos.Except(repositoryConfigurationsThatAreImpacted).SelectMany(r => r.FileConfigurations).Select(x => x.Specification).ToList();
                        var notChangedfileSpecs = notChangedRepos.Except(notImpactedNotChangedRepos).SelectMany(r => r.FileConfigurations).Select(x => x.Specification);
                        fileSpecs.AddRange(notChangedfileSpecs);
                        var sumSizeOfNewFiles = fileSpecs.Any() ? fileSpecs.Select(f => f.Size).Aggregate((sum, x) => sum + x) : 0;
                        var sumSizeOfPhantomRepos = _capacityUsageCalculator.GetTotalSizeOfPhantomRepositories();

                        // Phantom repository sizes are added to the restored sizes before
                        // comparing against the maximum.
                        ThrowIfReposSizeExceeded(sumSizeOfNewFiles + sumSizeOfPhantomRepos);
                    }
                    catch (ApplianceRestrictionException ex)
                    {
                        _logger.WarnException(ex, string.Format(CultureInfo.InvariantCulture,
                            "Identified an attempt to restore a repository with size that is not allowed for this {0}.",
                            _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }
                }
            }
            return changedRepos;
        }

        /// <summary>
        /// Throws only when a network location is present and the limitation disallows network
        /// repositories; passing false never throws.
        /// </summary>
        private void ThrowIfNetworkPathsNotAllowed(bool hasNetworkPath)
        {
            if (hasNetworkPath && !_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsDvmNetworkRepositoryAllowed)
            {
                string msg = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.NetworkReposAreNotAllowedForThisAppliance, _versionLimitationManager.VersionLimitation.ProductAlias);
                throw new ApplianceRestrictionException(msg);
            }
        }

        /// <summary>
        /// The comparison is strictly greater, so a count equal to the allowed number passes. With
        /// a limit of 3, a count of 3 is accepted and 4 throws.
        /// </summary>
        private void ThrowIfNumberOfReposExceeded(int repositoriesCount)
        {
            if (repositoriesCount > _versionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories)
            {
                string msg = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.NumberOfReposIsLimitedForThisAppliance,
                    _versionLimitationManager.VersionLimitation.ProductAlias,
                    _versionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories);
                throw new ApplianceRestrictionException(msg);
            }
        }

        private void ThrowIfReposSizeExceeded(ulong repositorySize)
        {
            // The constant is 2^40. It is used only to express the maximum in the message, not in
            // the comparison itself.
            const ulong terrabyte = (ulong)1024 * 1024 * 1024 * 1024;

            // Compares the raw total with the raw maximum, where equality passes. The message
            // shows the maximum divided by 2^40 using integer division, so a maximum of 1.5 times
            // 2^40 displays as 1.
            if (repositorySize > _versionLimitationManager.VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed)
            {
                string msg = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepoSizeIsLimitedForThisAppliance, _versionLimitationManager.VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed / terrabyte);
                throw new ApplianceRestrictionException(msg);
            }
        }
    }
}
