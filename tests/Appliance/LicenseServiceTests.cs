/*
 * Tests a license service that has no key configured. It is built over a configuration service
 * rooted in a fresh temp folder and a phone-home client factory fake that records its calls. A
 * keyless core must refuse transfers and report no agent license states. An invalid or blank key
 * must be rejected offline, without any factory call, without raising GroupKeyHasBeenChanged and
 * without becoming valid.
 */
using System;
using System.IO;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Licensing.ProductKey;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Licensing;
using Replay.Core.Implementation.Licensing.ProductKey;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public sealed class LicenseServiceTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format, 32 hex digits without hyphens, gives each test instance its own
        /// folder, so tests never share configuration files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-license-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IPhoneHomeClientFactory> _clientFactory = new Fake<IPhoneHomeClientFactory>();

        public void Dispose()
        {
            // The service may never write to the folder, and Directory.Delete throws on a missing
            // directory, hence the check.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private LicenseService CreateService()
        {
            return new LicenseService(
                new ConfigurationService(_folder),
                _clientFactory.Object,
                new Fake<IHeartbeatBuilder>().Object,
                new Fake<IApplicationIdService>().Object,
                new Fake<IAgentsProvider>().Object,
                new ProductKeyValidator(new Fake<Replay.Common.Contracts.Metadata.ICoreFeaturesProvider>().Object, new Fake<Replay.Common.WhiteLabeling.Contracts.IWhiteLabelingService>().Object));
        }

        [Fact]
        public void ACoreWithoutAKeyIsUnlicensedAndTransfersNothing()
        {
            var service = CreateService();

            Assert.False(service.IsKeySpecifiedAndValid);
            Assert.False(service.IsTransferAllowed(new TransferRequest()));
            Assert.Equal(AgentLicenseStates.None, service.GetAgentLicenseInfo(Guid.NewGuid().ToString()).LicenseStates);
        }

        [Fact]
        public void AnInvalidKeyIsRefusedOfflineBeforeAnyPhoneHome()
        {
            // Any Create call throws, so an attempted phone home fails the test even before the
            // Calls check below.
            _clientFactory.On("Create", _ => { throw new InvalidOperationException("No phone home was expected."); });
            var service = CreateService();
            var changed = false;
            service.GroupKeyHasBeenChanged += (s, e) => changed = true;

            Assert.Throws<InvalidProductKeyException>(() => service.ChangeGroupKey("SOME-KEY"));
            // A whitespace-only key is treated as no key, giving ArgumentNullException instead of
            // InvalidProductKeyException.
            Assert.Throws<ArgumentNullException>(() => service.ChangeGroupKey(" "));

            Assert.Empty(_clientFactory.Calls);
            Assert.False(service.IsKeySpecifiedAndValid);
            Assert.False(service.ValidateGroupKey("SOME-KEY"));
            Assert.False(changed);
        }
    }
}
