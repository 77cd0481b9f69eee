/*
 * Runs licence checks inside a started Core, using the licence service from the container. The
 * tests cover a group key entered by the user, a key found in stored configuration already marked
 * as validated, and the appliance trial licence. Each test expects the Core to end up without a
 * valid key.
 */
using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Licensing.ProductKey;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Appliance;
using Replay.Core.Implementation.Appliance.License;
using Replay.Core.Implementation.Appliance.Physical.License;
using Replay.Core.Implementation.Licensing;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    /// <summary>
    /// The licence of the started Core: a group key passes the offline product-key check before the licence portal is asked.
    /// </summary>
    public class LicenseFromTheStartTests
    {
        [Fact]
        public void AnyGroupKeyIsRefusedOfflineAndTheCoreStaysUnlicensed()
        {
            StartedCore.Run(() =>
            {
                var licenseService = Container.Current.Resolve<ILicenseService>();

                // The key is refused with the invalid-key text, and the licence info keeps no
                // group key.
                var error = Assert.Throws<InvalidProductKeyException>(() => licenseService.ChangeGroupKey("ANY-GROUP-KEY"));

                Assert.Equal(LicensingLocalization.ProductKeyIsInvalid, error.Message);
                Assert.False(licenseService.IsKeySpecifiedAndValid);
                Assert.Null(licenseService.GetCoreLicenseInfo().GroupKey);
            });
        }

        [Fact]
        public void AStoredValidatedKeyLeavesTheCoreUnlicensed()
        {
            StartedCore.Run(() =>
            {
                var licenseService = Container.Current.Resolve<ILicenseService>();

                // What a configuration restore or an edited configuration file stores.
                ((LicenseService)licenseService).WriteConfiguration(new LicenseConfiguration { GroupKey = "STORED-KEY", IsGroupKeyValidated = true });

                Assert.False(licenseService.IsKeySpecifiedAndValid);
                Assert.False(licenseService.IsTransferAllowed(new TransferRequest()));
                Assert.False(licenseService.ValidateGroupKey("STORED-KEY"));
            });
        }

        [Fact]
        public void ApplyingTheApplianceTrialLicenseIsRefused()
        {
            StartedCore.Run(() =>
            {
                var licenseService = Container.Current.Resolve<ILicenseService>();
                // The phone-home client factory is faked, so any client the service creates is a
                // fake.
                var clients = new Fake<IPhoneHomeClientFactory>().Returns("Create", new Fake<IPhoneHomeClient>().Object).Object;

                // Not an appliance: there is no trial licence to apply.
                var service = new ApplianceLicenseService(licenseService, Container.Current.Resolve<IApplianceTrialLicenseProviderFactory>(), clients);
                Assert.Throws<InvalidOperationException>(() => service.ApplyTrialApplianceLicense());

                // A DL4000's trial licence is refused by the offline check.
                var javelin = new Fake<IApplianceTrialLicenseProviderFactory>().Returns("GetApplianceTrialLicenseProvider", new JavelinTrialLicenseProvider()).Object;
                service = new ApplianceLicenseService(licenseService, javelin, clients);
                Assert.Throws<InvalidProductKeyException>(() => service.ApplyTrialApplianceLicense());

                // Neither refusal leaves a valid key behind on the licence service.
                Assert.False(licenseService.IsKeySpecifiedAndValid);
            });
        }
    }
}
