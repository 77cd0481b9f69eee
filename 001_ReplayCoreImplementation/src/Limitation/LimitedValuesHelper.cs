/*
 * Builds a collection of display entries describing the current version limitations, one for each
 * requested constraint kind whose limitation group is enabled. Each entry pairs a localized
 * constraint name with a current-state text. Limit values come from the version limitation
 * manager. Live counts come from the remote cores provider, the export scheduler and the
 * encryption key service. GetConstraintStates walks every defined constraint kind in numeric
 * order, filters it against the caller's list, and passes the raw values to private static helpers
 * that turn them into localized strings such as "used of", manual/scheduled or allowed/disallowed
 * wording.
 */
namespace Replay.Core.Implementation.Limitation
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Globalization;

    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.Export;
    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.Limitation.RepositoriesLimitations;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Replication;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    ///     Represents a set of limitation helper methods.
    /// </summary>
    public class LimitedValuesHelper : ILimitedValuesHelper
    {
        /// <summary>
        ///     Represents a provider of available remote cores (masters and slaves).
        /// </summary>
        private readonly IRemoteCoresProvider _remoteCoresProvider;

        /// <summary>
        ///     Represents a service that works with export jobs.
        /// </summary>
        private readonly IExportSchedulerService _exportSchedulerService;

        /// <summary>
        ///     Represents a service that works with encryption keys.
        /// </summary>
        private readonly IEncryptionKeyService _encryptionKeyService;

        /// <summary>
        ///     Represents a version limitation manager.
        /// </summary>
        private readonly IVersionLimitationManager _versionLimitationManager;

        /// <summary>
        ///     Initializes a new instance of the <see cref="LimitedValuesHelper"/> class.
        /// </summary>
        public LimitedValuesHelper(IRemoteCoresProvider remoteCoresProvider,
            IExportSchedulerService exportSchedulerService,
            IEncryptionKeyService encryptionKeyService,
            IVersionLimitationManager versionLimitationManager)
        {
            // The four dependencies are stored without null checks. A null version limitation
            // manager would surface on the first non-empty call, and a null usage service only
            // when its constraint kind is requested and enabled.
            _remoteCoresProvider = remoteCoresProvider;
            _exportSchedulerService = exportSchedulerService;
            _encryptionKeyService = encryptionKeyService;
            _versionLimitationManager = versionLimitationManager;
        }

        /// <summary>
        ///     Gets a collection of <see cref="ConstraintState" />.
        /// </summary>
        /// <param name="usedConstraints">The constraints that should be used.</param>
        /// <returns>The collection of constraints.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "No way")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No way")]
        public ConstraintStateCollection GetConstraintStates(ConstraintTypeDefinition[] usedConstraints)
        {
            // The collection is created up front so the null or empty input below can return it
            // empty without reading any limitation or usage data.
            var result = new ConstraintStateCollection();
            if ((usedConstraints == null) || (!usedConstraints.Any()))
            {
                return result;
            }

            // Iterating over all defined enum values, rather than over usedConstraints, fixes the
            // output order to the enum's numeric order. It also ignores duplicates and undefined
            // values in the caller's array, so each kind appears at most once.
            var constraints = GetDefaultConstraintTypeDefinitions();
            // The limitation object is read once per call, and every case below reads from this
            // same object.
            var versionLimitation = _versionLimitationManager.VersionLimitation;

            foreach (var constraintType in constraints)
            {
                // Contains is a linear scan of the caller's array for each enum value, which is
                // acceptable because both lists are short enumerations.
                if (!usedConstraints.Contains(constraintType))
                {
                    continue;
                }

                switch (constraintType)
                {
                    case ConstraintTypeDefinition.Attachability:
                        // Every case follows the same rule: if its limitation group reports
                        // IsEnabled as false, no entry is added, so the result can hold fewer
                        // entries than were requested.
                        if (versionLimitation.AttachabilityLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.AttachabilityCheck,
                                CurrentState = GetCurrentStateForManualOrScheduledOrBoth(
                                    versionLimitation.AttachabilityLimitations.IsForceAttachabilityPermitted,
                                    versionLimitation.AttachabilityLimitations.IsScheduledAttachabilityPermitted)
                            });
                        }

                        break;

                    // Mountability mirrors attachability: a forced flag and a scheduled flag are
                    // combined into one of four wordings by
                    // GetCurrentStateForManualOrScheduledOrBoth.
                    case ConstraintTypeDefinition.Mountability:
                        if (versionLimitation.MountabilityLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.MountabilityCheck,
                                CurrentState = GetCurrentStateForManualOrScheduledOrBoth(
                                    versionLimitation.MountabilityLimitations.IsForceMountabilityPermitted,
                                    versionLimitation.MountabilityLimitations.IsScheduledMountabilityPermitted)
                            });
                        }

                        break;

                    // Exchange and SQL log truncation are both gated on LogTruncationLimitations.
                    // Disabling that group hides both entries, even though each entry has its own
                    // pair of force and scheduled flags.
                    case ConstraintTypeDefinition.Exchange:
                        if (versionLimitation.LogTruncationLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.ExchangeLogTruncation,
                                CurrentState = GetCurrentStateForManualOrScheduledOrBoth(
                                    versionLimitation.LogTruncationLimitations.IsForceExchangeLogTruncationPermitted,
                                    versionLimitation.LogTruncationLimitations.IsScheduledExchangeLogTruncationPermitted)
                            });
                        }

                        break;

                    case ConstraintTypeDefinition.SQL:
                        if (versionLimitation.LogTruncationLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.SQLLogTruncation,
                                CurrentState = GetCurrentStateForManualOrScheduledOrBoth(
                                    versionLimitation.LogTruncationLimitations.IsForceSqlLogTruncationPermitted,
                                    versionLimitation.LogTruncationLimitations.IsScheduledSqlLogTruncationPermitted)
                            });
                        }

                        break;

                    // The master count uses WorkingMasterCores. The slave count below uses
                    // AllSlaveCores. With, say, 2 cores and a maximum of 5, FormatUsedOfString
                    // renders the used-of wording with 2 and 5, while a maximum of 0 renders the
                    // disabled wording instead.
                    case ConstraintTypeDefinition.MasterReplicationCores:
                        if (versionLimitation.ReplicationLimitations.IsMasterReplicationLimitationEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.SourceReplicationCores,
                                CurrentState = FormatUsedOfString(_remoteCoresProvider.WorkingMasterCores.Count,
                                    versionLimitation.ReplicationLimitations.MaxMasterReplicationCores)
                            });
                        }

                        break;

                    case ConstraintTypeDefinition.SlaveReplicationCores:
                        if (versionLimitation.ReplicationLimitations.IsSlaveReplicationLimitationEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.TargetReplicationCores,
                                CurrentState = FormatUsedOfString(_remoteCoresProvider.AllSlaveCores.Count,
                                    versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
                            });
                        }

                        break;

                    // Only export configurations that are allowed and not permanently paused count
                    // as used. For example, 4 configurations with one disallowed and one
                    // permanently paused give 2, shown against the maximum cast to int.
                    case ConstraintTypeDefinition.VirtualStandbyExportedAgents:
                        if (versionLimitation.VirtualStandbyLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.VirtualStandbyExport,
                                CurrentState = FormatUsedOfString(_exportSchedulerService.GetAllAgentsExportConfiguration()
                                        .Count(x => x.IsAllowed && !x.IsPausedPermanently()),
                                    (int)versionLimitation.VirtualStandbyLimitations.MaxAllowedNumberOfAgents)
                            });
                        }

                        break;

                    // The used value is the count of every key returned by the encryption key
                    // service, compared against the allowed key count cast to int.
                    case ConstraintTypeDefinition.EncryptionKeys:
                        if (versionLimitation.EncryptionKeyLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.EncryptionKeys,
                                CurrentState = FormatUsedOfString(_encryptionKeyService.GetAllKeys().Count,
                                    (int)versionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys)
                            });
                        }

                        break;

                    // When simultaneous rollups are limited, the maximum is printed with invariant
                    // culture, so 3 becomes "3". Otherwise the localized unlimited word is shown.
                    case ConstraintTypeDefinition.SimultaneousRollups:
                        if (versionLimitation.RollupLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.SimultaneousRollups,
                                CurrentState =
                                    versionLimitation.RollupLimitations.IsNumberOfSimultaneousRollupsLimited
                                        ? versionLimitation.RollupLimitations.MaxNumberOfSimultaneousRollups.ToString(
                                            CultureInfo.InvariantCulture)
                                        : LimitationLocalization.UnlimitedWord
                            });
                        }

                        break;

                    // The byte limit is divided by 1099511627776 (2^40) using integer division, so
                    // the tera-byte figure is truncated: 1.5 × 2^40 bytes shows as 1 and anything
                    // under 2^40 shows as 0.
                    case ConstraintTypeDefinition.RepositorySize:
                        if (versionLimitation.RepositoriesLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.TotalRepositorySize,
                                CurrentState = versionLimitation.RepositoriesLimitations.IsRepositorySizeLimited
                                    ? SafeFormatter.Format(
                                        LimitationLocalization.Culture,
                                        LimitationLocalization.TBWord,
                                        versionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed /
                                        1099511627776UL)
                                    : LimitationLocalization.UnlimitedWord
                            });
                        }

                        break;

                    // Intervals under 60 minutes use the Minutes component with the localized
                    // minutes wording, so 15 minutes gives 15. Longer intervals use hh:mm, so 90
                    // minutes gives "01:30".
                    case ConstraintTypeDefinition.MinimumSnapshotInterval:
                        if (versionLimitation.ProtectionLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.MinimumSnapshotInterval,
                                CurrentState = versionLimitation.ProtectionLimitations.MinSnapshotInterval.TotalMinutes < 60
                                    ? SafeFormatter.Format(LimitationLocalization.Culture,
                                        LimitationLocalization.MinutesWord,
                                        versionLimitation.ProtectionLimitations.MinSnapshotInterval.Minutes)
                                    : versionLimitation.ProtectionLimitations.MinSnapshotInterval.ToString(@"hh\:mm",
                                        CultureInfo.InvariantCulture)
                            });
                        }

                        break;

                    // The maximum snapshots per day is shown as a plain invariant-culture number,
                    // with no unlimited or disabled wording.
                    case ConstraintTypeDefinition.MaximumSnapshotsPerDay:
                        if (versionLimitation.TransferLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.MaximumSnapshotsPerDay,
                                CurrentState = versionLimitation.TransferLimitations.MaxSnapshotsPerDay.ToString(CultureInfo.InvariantCulture)
                            });
                        }

                        break;

                    // This kind is labelled with the network repository name and reports whether
                    // network repositories are allowed.
                    case ConstraintTypeDefinition.RepositoryTypeLocal:
                        if (versionLimitation.RepositoriesLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.NetworkRepository,
                                CurrentState = versionLimitation.RepositoriesLimitations.IsDvmNetworkRepositoryAllowed
                                    ? LimitationLocalization.AllowedWord
                                    : LimitationLocalization.DisallowedWord
                            });                            
                        }

                        break;

                    // Here a limit of 0 is read as unlimited, unlike FormatUsedOfString, where a
                    // maximum of 0 means disabled.
                    case ConstraintTypeDefinition.NumberOfRepositories:
                        if (versionLimitation.RepositoriesLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.RepositoriesCount,
                                CurrentState = versionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories == 0 
                                    ? LimitationLocalization.UnlimitedWord 
                                    : versionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories.ToString(CultureInfo.InvariantCulture)
                            });
                        }

                        break;

                    // An entry is added only when retention is restricted to the default policy.
                    // An enabled rollup group without that restriction adds nothing for this kind.
                    case ConstraintTypeDefinition.RetentionPolicy:
                        if (versionLimitation.RollupLimitations.IsEnabled())
                        {
                            if (versionLimitation.RollupLimitations.DefaultOnlyRetentionPolicy)
                            {
                                result.Add(new ConstraintState
                                {
                                    ConstraintName = LimitationLocalization.RetentionPolicy,
                                    CurrentState = LimitationLocalization.DefaultOnly
                                });
                            }
                        }
                        
                        break;

                    // Cloud archiving is reported only as the allowed or disallowed wording, taken
                    // from CanArchiveToCloud.
                    case ConstraintTypeDefinition.ArchiveToCloud:
                        if (versionLimitation.ArchiveLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.ArchiveToCloud,
                                CurrentState = versionLimitation.ArchiveLimitations.CanArchiveToCloud
                                    ? LimitationLocalization.AllowedWord
                                    : LimitationLocalization.DisallowedWord
                            });                            
                        }

                        break;

                    // Remote repository permission comes from the same repositories limitation
                    // group as size, type and count. Disabling that group removes all four of
                    // those entries together.
                    case ConstraintTypeDefinition.O3ERepositoryOfRemote:
                        if (versionLimitation.RepositoriesLimitations.IsEnabled())
                        {
                            result.Add(new ConstraintState
                            {
                                ConstraintName = LimitationLocalization.CanUseRemoteO3ERepository,
                                CurrentState = versionLimitation.RepositoriesLimitations.IsRemoteO3ERepositoryAllowed
                                    ? LimitationLocalization.AllowedWord
                                    : LimitationLocalization.DisallowedWord
                            });                            
                        }

                        break;
                }
            }

            // The collection is returned in enum order, holding only the kinds that were both
            // requested and enabled.
            return result;
        }

        /// <summary>
        /// Returns an array of <see cref="ConstraintTypeDefinition"/>.
        /// </summary>
        /// <returns>The array of constraint type definition.</returns>
        private static ConstraintTypeDefinition[] GetDefaultConstraintTypeDefinitions()
        {
            // OfType converts the untyped array from Enum.GetValues, and OrderBy on the integer
            // value fixes the iteration order GetConstraintStates relies on for output order.
            return Enum.GetValues(typeof(ConstraintTypeDefinition))
                .OfType<ConstraintTypeDefinition>()
                .OrderBy(c => (int)c)
                .ToArray();
        }

        /// <summary>
        /// Formats 'used of' string.
        /// </summary>
        /// <param name="used">The number of used.</param>
        /// <param name="of">The number of total possible.</param>
        /// <returns>The string.</returns>
        private static string FormatUsedOfString(int used, int of)
        {
            // A maximum of 0 is treated as the feature being disabled rather than as zero of zero.
            // Any other maximum passes both numbers to the localized used-of pattern through
            // SafeFormatter, with the localization culture.
            return of == 0
                ? SafeFormatter.Format(LimitationLocalization.Culture, LimitationLocalization.Disabled)
                : SafeFormatter.Format(LimitationLocalization.Culture, LimitationLocalization.UsedOfWord, used, of);
        }

        /// <summary>
        /// Maps the two permission flags to one of four states. Both true gives the manual-and-auto
        /// word, exactly one true is delegated to the only-wording helper, and both false gives the
        /// disabled word.
        /// </summary>
        private static string GetCurrentStateForManualOrScheduledOrBoth(bool forcePermitted,
            bool scheduledPermitted)
        {
            // The both-permitted case must be tested first, because the OR check below would also
            // match it and would then concatenate both "only" words.
            if (forcePermitted && scheduledPermitted)
            {
                return LimitationLocalization.ManualAndAutoWord;
            }

            if (forcePermitted || scheduledPermitted)
            {
                // Reached only when exactly one flag is true, so the helper returns a single word:
                // manual only for force, scheduled only for scheduled.
                return GetCurrentStateForManualOrScheduledOnly(forcePermitted, scheduledPermitted);
            }

            return LimitationLocalization.DisabledWord;
        }

        /// <summary>
        /// Each true flag contributes its "only" word and each false flag contributes an empty
        /// string. Called with one true flag, this yields exactly one word, and called with both
        /// true it would join the two words with no separator.
        /// </summary>
        private static string GetCurrentStateForManualOrScheduledOnly(bool forcePermitted, bool scheduledPermitted)
        {
            return (forcePermitted ? LimitationLocalization.ManualOnlyWord : string.Empty) +
                   (scheduledPermitted ? LimitationLocalization.ScheduledOnlyWord : string.Empty);
        }
    }
}
