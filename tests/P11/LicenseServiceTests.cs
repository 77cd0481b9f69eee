using System;
using System.IO;
using System.ServiceModel;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Licensing;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.P11
{
    public sealed class LicenseServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-license-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IPhoneHomeClientFactory> _clientFactory = new Fake<IPhoneHomeClientFactory>();

        public void Dispose()
        {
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
                new Fake<IAgentsProvider>().Object);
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
        public void AKeyThePortalRefusesIsNotTaken()
        {
            var client = new Fake<IPhoneHomeClient>()
                .On("ValidateGroupKey", _ => { throw new FaultException("The key is not valid."); });
            _clientFactory.Returns("Create", client.Object);
            var service = CreateService();
            var changed = false;
            service.GroupKeyHasBeenChanged += (s, e) => changed = true;

            Assert.Throws<FaultException>(() => service.ChangeGroupKey("SOME-KEY"));

            Assert.False(service.IsKeySpecifiedAndValid);
            Assert.False(service.ValidateGroupKey("SOME-KEY"));
            Assert.False(changed);
        }

        [Fact]
        public void WithoutAReachablePortalNoKeyIsTaken()
        {
            _clientFactory.On("Create", _ => { throw new InvalidOperationException("No licence portal endpoint is configured."); });
            var service = CreateService();

            Assert.Throws<InvalidOperationException>(() => service.ChangeGroupKey("SOME-KEY"));
            Assert.Throws<ArgumentNullException>(() => service.ChangeGroupKey(" "));
            Assert.False(service.IsKeySpecifiedAndValid);
        }
    }
}
