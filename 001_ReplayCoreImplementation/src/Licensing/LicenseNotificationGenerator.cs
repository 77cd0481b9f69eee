namespace Replay.Core.Implementation.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using Replay.Localization.Base.Contracts;

    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Licensing;

    /// <summary>
    /// The license notification generator.
    /// </summary>
    public class LicenseNotificationGenerator : ILicenseNotificationGenerator
    {
        /// <summary>
        /// The white labeling service.
        /// </summary>
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// The grace period expiration warn threshold.
        /// </summary>
        private static readonly TimeSpan GracePeriodExpirationWarnThreshold = new TimeSpan(1, 0, 0, 0); // 1 day

        /// <summary>
        /// The license expiration warn threshold.
        /// </summary>
        private static readonly TimeSpan LicenseExpirationWarnThreshold = new TimeSpan(30, 0, 0, 0); // 30 days

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseNotificationGenerator"/> class.
        /// </summary>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        public LicenseNotificationGenerator(IWhiteLabelingService whiteLabelingService)
        {
            // The service is read only for product names in the agent-blocked, core-blocked and
            // capacity-limit messages.
            this._whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// The get notifications.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable{T}"/>.
        /// </returns>
        public IEnumerable<LicenseStatesNotification> GetNotifications(AgentLicenseCheckRequest request)
        {
            // Expired and about-to-expire exclude each other, so an agent gets at most one period
            // notification. Blocked is checked on its own and can be added alongside it. If no
            // state applies, the list is empty.
            var notifications = new List<LicenseStatesNotification>();

            if (IsExpired(request))
            {
                notifications.Add(ErrorLicensePeriodExpired(request));
            }
            else if (IsAboutToExpire(request))
            {
                notifications.Add(WarningPeriodExpires(request));
            }

            if (IsBlocked(request))
            {
                notifications.Add(this.ErrorAgentBlocked(request));
            }

            return notifications;
        }

        /// <summary>
        /// The get notifications.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable{T}"/>.
        /// </returns>
        public IEnumerable<LicenseStatesNotification> GetNotifications(CoreLicenseCheckRequest request)
        {
            var notifications = new List<LicenseStatesNotification>();

            // The list order follows the order of these calls: key expiry first, then grace
            // period, blocked and capacity, then repository size.
            AddLicenseKeyNotifications(notifications, request);
            AddCommonNotifications(notifications, request);
            // This method takes its arguments in the reverse order of the two calls above.
            CheckRepositoryUsageNotifications(request, notifications);
            return notifications;
        }

        /// <summary>
        /// Adds repository usage notifications.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <param name="notifications">The notifications collection.</param>
        private static void CheckRepositoryUsageNotifications(CoreLicenseCheckRequest request, List<LicenseStatesNotification> notifications)
        {
            // The hard limit is checked first and returns, so a hard-limit error is never joined
            // by a soft-limit notification. At most one repository notification is added.
            if (request.RepositoryUsageLicensingInfo.IsHardLimitEnforcedAndExceeded)
            {
                notifications.Add(new LicenseStatesNotification
                {
                    Kind = LicenseKind.Core,
                    Level = LicenseNotificationLevel.Error,
                    Message = LicensingLocalization.YouExceededYourLicensedRepositorySizeHardLimit,
                    NotificationType = LicenseNotificationType.RepositorySizeHardLimitExceeded
                });

                return;
            }

            if (request.RepositoryUsageLicensingInfo.IsSoftLimitEnforcedAndExceeded)
            {
                // Only usage strictly above 100.0 becomes the error. Exactly 100.0 still gives the
                // warning.
                if (request.RepositoryUsageLicensingInfo.PercentUsed > 100.0)
                {
                    notifications.Add(new LicenseStatesNotification
                    {
                        Kind = LicenseKind.Core,
                        Level = LicenseNotificationLevel.Error,
                        Message = LicensingLocalization.YouExceededYourLicensedRepositorySizeWholeCapacityUsed,
                        NotificationType = LicenseNotificationType.RepositorySizeSoftLimitExceeded
                    });

                    return;
                }

                // "F0" rounds to a whole number: 87.6 shows as "88", and 99.7 shows as "100" yet
                // stays a warning. This message uses CurrentCulture, while the others format with
                // LicensingLocalization.Culture.
                notifications.Add(new LicenseStatesNotification
                {
                    Kind = LicenseKind.Core,
                    Level = LicenseNotificationLevel.Warning,
                    Message = string.Format(CultureInfo.CurrentCulture, LicensingLocalization.YouReachedLimitOfLicensedRepositorySize, request.RepositoryUsageLicensingInfo.PercentUsed.ToString("F0", CultureInfo.CurrentCulture)),
                    NotificationType = LicenseNotificationType.RepositorySizeSoftLimitExceeded
                });
            }
        }

        /// <summary>
        /// Adds Core notifications.
        /// </summary>
        /// <param name="notifications">The notifications collection.</param>
        /// <param name="request">
        /// The request.
        /// </param>
        private void AddCommonNotifications(List<LicenseStatesNotification> notifications, CoreLicenseCheckRequest request)
        {
            // At most one grace-period notification is added. If the grace period has expired but
            // phone home is in progress or has never run, the result is a warning that the server
            // was not contacted instead of the error.
            if (IsGracePeriodExpired(request))
            {
                notifications.Add(IsPhoneHomeInProgressOrNeverPerformed(request)
                                      ? WarningLicenseServerNotContacted()
                                      : ErrorGracePeriodExpired());
            }
            else
            {
                if (IsGracePeriodAboutToExpire(request))
                {
                    notifications.Add(WarningGracePeriodExpires(request));
                }
            }

            // For the core, blocked is a warning. For an agent, blocked is an error.
            if (IsBlocked(request))
            {
                notifications.Add(this.WarningCoreIsBlocked());
            }

            // Only capacity licenses get this notification, and only when the state is not
            // Available.
            if (request.KeyInfo.IsCapacityLicense && request.CapacityNotificationState.CapacityLicenseState != CapacityLicenseState.Available)
            {
                notifications.Add(this.WarningCapacityLimitExceeded(request));
            }
        }

        /// <summary>
        /// The is license key about to expire.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if license is about to expire; otherwise False.
        /// </returns>
        private static bool IsLicenseKeyAboutToExpire(CoreLicenseCheckRequest request)
        {
            // The flag alone is not enough. Keys with no configured expiration date are filtered
            // out below before the remaining time is compared.
            if (!request.CoreLicenseStates.HasFlag(CoreLicenseStates.LicenseKeyAboutToExpire))
            {
                return false;
            }

            // A phone-home key with no configured expiration date never warns.
            if (request.KeyInfo.IsPhoneHomeKey
                && request.LicenseConfiguration.LicenseExpirationDate == null)
            {
                return false;
            }

            // A non-phone-home key with absolute expiration also needs a configured date before it
            // can warn.
            if (!request.KeyInfo.IsPhoneHomeKey
                && request.KeyInfo.LicenseKey.ExpirationInfo.IsAbsolute
                && request.LicenseConfiguration.LicenseExpirationDate == null)
            {
                return false;
            }

            // The comparison is strict: 29 days 23 hours warns, exactly 30 days does not.
            return request.LicenseRemainingTime < LicenseExpirationWarnThreshold;
        }

        /// <summary>
        /// The is grace period about to expire.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if grace period is about to expire; otherwise False.
        /// </returns>
        private static bool IsGracePeriodAboutToExpire(CoreLicenseCheckRequest request)
        {
            // This reuses the LicenseKeyAboutToExpire flag rather than a grace-period flag. It
            // applies only to phone-home keys with less than one day left, e.g. 23 hours.
            return request.CoreLicenseStates.HasFlag(CoreLicenseStates.LicenseKeyAboutToExpire)
                   && request.KeyInfo.IsPhoneHomeKey
                   && request.GracePeriodRemainingTime < GracePeriodExpirationWarnThreshold;
        }

        /// <summary>
        /// The is grace period expired.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private static bool IsGracePeriodExpired(CoreLicenseCheckRequest request)
        {
            return request.CoreLicenseStates.HasFlag(CoreLicenseStates.GracePeriodExpired);
        }

        /// <summary>
        /// Adds notifications about license key state.
        /// </summary>
        /// <param name="notifications">The notifications collection.</param>
        /// <param name="request">
        /// The request.
        /// </param>
        private static void AddLicenseKeyNotifications(List<LicenseStatesNotification> notifications, CoreLicenseCheckRequest request)
        {
            // Expired takes precedence, so a key never gets both the expired error and the expiry
            // warning.
            if (IsLicenseKeyExpired(request))
            {
                notifications.Add(ErrorLicenseKeyExpired(request));
            }
            else if (IsLicenseKeyAboutToExpire(request))
            {
                notifications.Add(WarningLicenseKeyExpires(request));
            }
        }

        /// <summary>
        /// The is license key expired.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private static bool IsLicenseKeyExpired(CoreLicenseCheckRequest request)
        {
            return request.CoreLicenseStates.HasFlag(CoreLicenseStates.LicenseKeyExpired);
        }

        /// <summary>
        /// The is blocked.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if core is blocked; otherwise False.
        /// </returns>
        private static bool IsBlocked(CoreLicenseCheckRequest request)
        {
            return request.CoreLicenseStates.HasFlag(CoreLicenseStates.Blocked);
        }

        /// <summary>
        /// The is phone home in progress or never performed.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if either Phone Home in progress or never performed; otherwise - False.
        /// </returns>
        private static bool IsPhoneHomeInProgressOrNeverPerformed(CoreLicenseCheckRequest request)
        {
            // Either state means no phone-home result has been received yet, which the caller uses
            // to downgrade the grace-period error.
            return request.PhoneHomeResult == PhoneHomeSessionResult.NeverUpdated
                   || request.PhoneHomeResult == PhoneHomeSessionResult.InProgress;
        }

        /// <summary>
        /// The is expired.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if period has expired; otherwise - False.
        /// </returns>
        private static bool IsExpired(AgentLicenseCheckRequest request)
        {
            // Either the agent-service or the service expiry flag counts as expired.
            return request.AgentLicenseStates.HasFlag(AgentLicenseStates.AgentServiceLicenseExpired) 
                || request.AgentLicenseStates.HasFlag(AgentLicenseStates.ServiceLicenseExpired);
        }

        /// <summary>
        /// The is blocked.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if agent is blocked; otherwise - False.
        /// </returns>
        private static bool IsBlocked(AgentLicenseCheckRequest request)
        {
            return request.AgentLicenseStates.HasFlag(AgentLicenseStates.AgentServiceLicenseViolation)
                || request.AgentLicenseStates.HasFlag(AgentLicenseStates.ServiceLicenseViolation);
        }

        /// <summary>
        /// The is about to expire.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// True if license type is about to expire.
        /// </returns>
        private static bool IsAboutToExpire(AgentLicenseCheckRequest request)
        {
            // With no state flags at all (None), the remaining period alone decides.
            // ExpirationPeriod must have a value below one day, which includes zero or negative
            // values.
            return (request.AgentLicenseStates.HasFlag(AgentLicenseStates.AgentServiceLicenseAboutToExpire)
                     || request.AgentLicenseStates.HasFlag(AgentLicenseStates.ServiceLicenseAboutToExpire)
                     || request.AgentLicenseStates == AgentLicenseStates.None)
                   && request.ExpirationPeriod.HasValue
                   && request.ExpirationPeriod.Value.TotalDays < 1;
        }

        /// <summary>
        /// The error license period expired.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification ErrorLicensePeriodExpired(AgentLicenseCheckRequest request)
        {
            var expiredPeriod = new LicenseStatesNotification
            {
                Kind = LicenseKind.Agent,
                AgentId = request.Agent.Id.ToString(),
                Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.AgentLicensePeriodExpired, request.AgentLicenseTypeLocalized),
                Level = LicenseNotificationLevel.Error,
                NotificationType = LicenseNotificationType.AgentLicensePeriodExpired
            };

            return expiredPeriod;
        }

        /// <summary>
        /// The error agent blocked.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private LicenseStatesNotification ErrorAgentBlocked(AgentLicenseCheckRequest request)
        {
            var agentBlocked = new LicenseStatesNotification
            {
                Kind = LicenseKind.Agent,
                AgentId = request.Agent.Id.ToString(),
                Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.AgentBlocked, this._whiteLabelingService.WhiteLabelingInfo.AgentProductName),
                Level = LicenseNotificationLevel.Error,
                NotificationType = LicenseNotificationType.AgentBlocked
            };

            return agentBlocked;
        }

        /// <summary>
        /// The warning period expires.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification WarningPeriodExpires(AgentLicenseCheckRequest request)
        {
            // Reached only after IsAboutToExpire has required a value, so the default of zero is
            // not used from GetNotifications. Hours are truncated: 23.9 shows as 23, and 0.5 shows
            // as 0.
            var periodExpires = new LicenseStatesNotification
            {
                Kind = LicenseKind.Agent,
                AgentId = request.Agent.Id.ToString(),
                Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.PeriodExpires, request.AgentLicenseTypeLocalized, Math.Truncate(request.ExpirationPeriod.GetValueOrDefault().TotalHours)),
                Level = LicenseNotificationLevel.Warning,
                NotificationType = LicenseNotificationType.AgentLicensePeriodThresholdExpired
            };

            return periodExpires;
        }

        /// <summary>
        /// The warning grace period expires.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification WarningGracePeriodExpires(CoreLicenseCheckRequest request)
        {
            // The caller only gets here with less than one day left, so the truncated hours range
            // from 0 to 23 for positive times.
            var gracePeriodExpires = new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.GracePeriodExpiresHours, Math.Truncate(request.GracePeriodRemainingTime.TotalHours)),
                Level = LicenseNotificationLevel.Warning,
                NotificationType = LicenseNotificationType.GracePeriodExpired
            };

            return gracePeriodExpires;
        }

        /// <summary>
        /// The warning license key expires.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification WarningLicenseKeyExpires(CoreLicenseCheckRequest request)
        {
            // Phone-home keys get "license" wording, and other keys get "key" wording. Both
            // templates take an amount and a unit.
            var licenseKeyExpired = request.KeyInfo.IsPhoneHomeKey
                                        ? GetLicenseExpiresMessage(request, LicensingLocalization.LicensePeriodExpires)
                                        : GetLicenseExpiresMessage(request, LicensingLocalization.LicenseKeyExpires);
            return new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = licenseKeyExpired,
                Level = LicenseNotificationLevel.Warning,
                NotificationType = LicenseNotificationType.LicenseKeyDateThresholdExpired
            };
        }

        /// <summary>
        /// The warning license server not contacted.
        /// </summary>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification WarningLicenseServerNotContacted()
        {
            return new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = LicensingLocalization.LicenseServerNotContacted,
                Level = LicenseNotificationLevel.Warning,
                NotificationType = LicenseNotificationType.NeverUpdatedThresholdExpired
            };
        }

        /// <summary>
        /// The error grace period expired.
        /// </summary>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification ErrorGracePeriodExpired()
        {
            return new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = LicensingLocalization.GracePeriodExpired,
                Level = LicenseNotificationLevel.Error,
                NotificationType = LicenseNotificationType.GracePeriodOver
            };
        }

        /// <summary>
        /// The error license key expired.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static LicenseStatesNotification ErrorLicenseKeyExpired(CoreLicenseCheckRequest request)
        {
            // The same phone-home split as the expiry warning: "license has expired" versus "key
            // has expired".
            var licenseKeyExpired = request.KeyInfo.IsPhoneHomeKey ? LicensingLocalization.CoreLicensePeriodExpired : LicensingLocalization.CoreLicenseKeyExpired;

            return new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = licenseKeyExpired,
                Level = LicenseNotificationLevel.Error,
                NotificationType = LicenseNotificationType.LicenseKeyExpired
            };
        }

        /// <summary>
        /// The warning core is blocked.
        /// </summary>
        /// <returns>
        /// A notification message.
        /// </returns>
        private LicenseStatesNotification WarningCoreIsBlocked()
        {
            var coreIsBlocked = new LicenseStatesNotification
            {
                Kind = LicenseKind.Core,
                Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.CoreIsBlockedFromLicensePortal, this._whiteLabelingService.WhiteLabelingInfo.CoreProductName),
                Level = LicenseNotificationLevel.Warning,
                NotificationType = LicenseNotificationType.BlockedStatusReceived
            };

            return coreIsBlocked;
        }

        /// <summary>
        /// The warning capacity limit exceeded.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private LicenseStatesNotification WarningCapacityLimitExceeded(CoreLicenseCheckRequest request)
        {
            // Level starts as Warning, and only the AboutToExceedHardLimit branch raises it to
            // Error.
            var result = new LicenseStatesNotification { Kind = LicenseKind.Core, Level = LicenseNotificationLevel.Warning };
            switch (request.CapacityNotificationState.CapacityLicenseState)
            {
                case CapacityLicenseState.AboutToExceedLimit:
                    result.Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.CapacityLimitExceedingWarning, request.CapacityNotificationState.NotificationPercent);
                    result.NotificationType = LicenseNotificationType.CapacityLimitExceedingWarning;
                    break;
                case CapacityLicenseState.LimitExceeded:
                    result.Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.CapacityLimitExceededWarning, this._whiteLabelingService.WhiteLabelingInfo.ProductName);
                    result.NotificationType = LicenseNotificationType.CapacityLimitExceededWarning;
                    break;
                case CapacityLicenseState.AboutToExceedHardLimit:
                    // The percent is shown as the excess over 100: a NotificationPercent of 115
                    // reads "exceeded by 15 percent".
                    result.Message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.CapacityLimitExceededError, request.CapacityNotificationState.NotificationPercent - 100, this._whiteLabelingService.WhiteLabelingInfo.ProductName);
                    result.NotificationType = LicenseNotificationType.CapacityLimitExceededError;
                    result.Level = LicenseNotificationLevel.Error;
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// The get license expires message.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <param name="licenseString">
        /// The license string.
        /// </param>
        /// <returns>
        /// A notification message.
        /// </returns>
        private static string GetLicenseExpiresMessage(CoreLicenseCheckRequest request, string licenseString)
        {
            // Exactly 24 hours or less is shown in hours. Above that, whole days are truncated: 36
            // hours shows "1 Days", and 29.9 days shows "29 Days".
            if (request.LicenseRemainingTime.TotalHours <= 24)
            {
                return SafeFormatter.Format(LicensingLocalization.Culture, licenseString, Math.Truncate(request.LicenseRemainingTime.TotalHours), LicensingLocalization.Hours);
            }

            return SafeFormatter.Format(LicensingLocalization.Culture, licenseString, Math.Truncate(request.LicenseRemainingTime.TotalDays), LicensingLocalization.Days);
        }
    }
}
