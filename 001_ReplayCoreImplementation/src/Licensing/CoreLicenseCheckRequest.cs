namespace Replay.Core.Implementation.Licensing
{
    using System;

    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Licensing.ProductKey;

    /// <summary>
    /// What a licence check of the Core found: the states of its licence, the key it holds, the
    /// time left, the repository and capacity usage, the last phone-home result. The notification
    /// generator turns it into notifications.
    /// </summary>
    public class CoreLicenseCheckRequest
    {
        public CoreLicenseStates CoreLicenseStates { get; set; }

        public ProductKeyInfo KeyInfo { get; set; }

        public LicenseConfiguration LicenseConfiguration { get; set; }

        public TimeSpan LicenseRemainingTime { get; set; }

        public TimeSpan GracePeriodRemainingTime { get; set; }

        public PhoneHomeSessionResult PhoneHomeResult { get; set; }

        public RepositoryUsageLicensingInfo RepositoryUsageLicensingInfo { get; set; }

        public CapacityNotificationInfo CapacityNotificationState { get; set; }
    }
}
