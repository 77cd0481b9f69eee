/*
 * Checks which license notifications the generator produces from core and agent license check
 * requests. One generator is built over a faked white-labeling service. Each core test starts from
 * CoreRequest's baseline, a phone-home key with 100 days of license and 10 days of grace left and
 * capacity available, and changes only the states, phone-home result or repository usage it tests.
 * The asserts show which notification wins when states overlap: an expired key over an
 * about-to-expire warning, a hard repository limit over a soft one, and the phone-home result
 * choosing the grace-period notification type.
 */
using System;
using System.Linq;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.Security;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Licensing.ProductKey;
using Replay.Core.Implementation.Licensing;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class LicenseNotificationGeneratorTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so each test gets a fresh
        /// generator from the constructor.
        /// </summary>
        private readonly LicenseNotificationGenerator _generator;

        public LicenseNotificationGeneratorTests()
        {
            // The fake answers the WhiteLabelingInfo property by the name of its getter accessor,
            // "get_WhiteLabelingInfo", with fixed product names.
            var whiteLabeling = new Fake<IWhiteLabelingService>()
                .Returns("get_WhiteLabelingInfo", new WhiteLabelingInfo { ProductName = "Product", CoreProductName = "Core", AgentProductName = "Agent" });
            _generator = new LicenseNotificationGenerator(whiteLabeling.Object);
        }

        /// <summary>
        /// phoneHome defaults to Success, which the grace-period test relies on for its
        /// portal-answered case.
        /// </summary>
        private static CoreLicenseCheckRequest CoreRequest(CoreLicenseStates states, PhoneHomeSessionResult phoneHome = PhoneHomeSessionResult.Success)
        {
            return new CoreLicenseCheckRequest
            {
                CoreLicenseStates = states,
                KeyInfo = new ProductKeyInfo(1, false, 0, 0, 0, ProductType.Standard, true, true, true, new LicenseKey { IsPhoneHomeKey = true, ExpirationInfo = new LicenseExpirationInfo() }),
                LicenseConfiguration = new LicenseConfiguration(),
                LicenseRemainingTime = TimeSpan.FromDays(100),
                GracePeriodRemainingTime = TimeSpan.FromDays(10),
                PhoneHomeResult = phoneHome,
                RepositoryUsageLicensingInfo = new RepositoryUsageLicensingInfo(),
                CapacityNotificationState = new CapacityNotificationInfo { CapacityLicenseState = CapacityLicenseState.Available }
            };
        }

        [Fact]
        public void ExpiredKeyGivesOneErrorAndNoExpiryWarning()
        {
            // Both flags are set together, and Assert.Single below requires that only the expired
            // error comes out, so the about-to-expire warning must be suppressed.
            var notifications = _generator.GetNotifications(CoreRequest(CoreLicenseStates.LicenseKeyExpired | CoreLicenseStates.LicenseKeyAboutToExpire)).ToList();

            var notification = Assert.Single(notifications);
            Assert.Equal(LicenseNotificationType.LicenseKeyExpired, notification.NotificationType);
            Assert.Equal(LicenseNotificationLevel.Error, notification.Level);
        }

        [Fact]
        public void ExpiredGracePeriodIsAnErrorOnceThePortalAnswered()
        {
            var answered = _generator.GetNotifications(CoreRequest(CoreLicenseStates.GracePeriodExpired)).Single();
            // This uses the same state as the line above, but with NeverUpdated, meaning the
            // portal was never reached. Single() still demands exactly one notification, only of a
            // different type.
            var neverContacted = _generator.GetNotifications(CoreRequest(CoreLicenseStates.GracePeriodExpired, PhoneHomeSessionResult.NeverUpdated)).Single();

            Assert.Equal(LicenseNotificationType.GracePeriodOver, answered.NotificationType);
            Assert.Equal(LicenseNotificationLevel.Error, answered.Level);
            Assert.Equal(LicenseNotificationType.NeverUpdatedThresholdExpired, neverContacted.NotificationType);
        }

        [Fact]
        public void RepositoryHardLimitHidesTheSoftLimit()
        {
            var request = CoreRequest(CoreLicenseStates.Ok);
            // Both limits are exceeded at 120 percent used, yet only the hard-limit notification
            // may appear.
            request.RepositoryUsageLicensingInfo = new RepositoryUsageLicensingInfo { IsHardLimitEnforcedAndExceeded = true, IsSoftLimitEnforcedAndExceeded = true, PercentUsed = 120 };

            var notification = Assert.Single(_generator.GetNotifications(request));
            Assert.Equal(LicenseNotificationType.RepositorySizeHardLimitExceeded, notification.NotificationType);
        }

        [Fact]
        public void ExpiredAndBlockedAgentGetsBothErrors()
        {
            // The agent fake answers its Id getter with a fresh Guid.
            var agent = new Fake<IAgent>().Returns("get_Id", Guid.NewGuid());
            var request = new AgentLicenseCheckRequest
            {
                Agent = agent.Object,
                AgentLicenseStates = AgentLicenseStates.ServiceLicenseExpired | AgentLicenseStates.ServiceLicenseViolation,
                ExpirationPeriod = TimeSpan.FromHours(2),
                AgentLicenseTypeLocalized = "Standard"
            };

            // Types are compared as strings and in order, so the expiry notification must come
            // before the blocked one.
            var types = _generator.GetNotifications(request).Select(n => n.NotificationType.ToString()).ToList();

            Assert.Equal(new[] { "AgentLicensePeriodExpired", "AgentBlocked" }, types);
        }
    }
}
