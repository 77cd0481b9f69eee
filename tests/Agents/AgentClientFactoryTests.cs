/*
 * Each test builds an AgentClientFactory whose generated-client factory is a fake. That fake
 * records the Uri it is asked for and returns one shared fake generated client, whose
 * ClientCertificates is a collection the test can inspect. A fake certificate service supplies the
 * Core's certificate, and settings come from a real ConfigurationService over a fresh temporary
 * folder. Every other dependency is an empty fake. The tests check three things: the REST address,
 * credentials, timeouts and certificate for a plain agent address; the Hyper-V client kind with
 * the descriptor's address; and refusal of a malformed host before any generated client is made.
 * Dispose removes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.MetadataCaching;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.ApplicationSupport;
using Replay.Core.Implementation.Cores;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.HyperV.MetadataCaching;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;
using GeneratedAgentClient = Replay.Agent.Client.IAgentClient;
using GeneratedAgentClientFactory = Replay.Agent.Client.IAgentClientFactory;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Opening a client to a machine's agent: the address of its REST API, the credentials and the Core's certificate,
    /// and the kind of client by the kind of machine.
    /// </summary>
    public class AgentClientFactoryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own settings folder and
        /// no settings carry over between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "agent-client-test-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<GeneratedAgentClient> _generatedClient = new Fake<GeneratedAgentClient>();
        private readonly X509CertificateCollection _certificates = new X509CertificateCollection();
        /// <summary>
        /// An empty certificate is enough here: it is only checked by reference.
        /// </summary>
        private readonly X509Certificate2 _certificate = new X509Certificate2();
        /// <summary>
        /// This stays null unless the generated factory's Create was reached, which lets
        /// MalformedHostNameIsRefused prove nothing was created.
        /// </summary>
        private Uri _createdFor;

        public void Dispose()
        {
            // Directory.Delete throws for a missing folder, so the check keeps Dispose from
            // failing when nothing created it.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void ClientOfAnAgentAddressCallsItsRestApiWithThePasswordAndTheCoreCertificate()
        {
            var client = CreateFactory().Create("agent-host", 8006, "secret", "https");

            Assert.IsType<AgentClient>(client);
            Assert.Equal(new Uri("https://agent-host:8006/apprecovery/api/agent/"), _createdFor);
            // The fake records member names, so property setters appear as "set_" plus the
            // property name.
            Assert.Contains("UseSpecificCredentials", _generatedClient.Calls);
            Assert.Contains("set_TimeoutSettings", _generatedClient.Calls);
            // Assert.Single fails unless the collection holds exactly one entry, so the Core
            // certificate is added once and nothing else is added.
            Assert.Same(_certificate, Assert.Single(_certificates.Cast()));
        }

        [Fact]
        public void HyperVMachineGetsAHyperVClient()
        {
            var descriptor = AgentDescriptor.GetHyperVVirtualMachineDescriptor("admin", "secret", "vm1", "hyperv-host", 8006);

            Assert.IsType<HyperVVirtualMachineAgentClient>(CreateFactory().Create(descriptor));
            // For a Hyper-V machine the generated client is asked for the descriptor's own HostUri
            // instead of an address built from host and port.
            Assert.Equal(descriptor.HostUri, _createdFor);
        }

        [Fact]
        public void MalformedHostNameIsRefused()
        {
            // The space makes "bad host" an invalid host name, and the factory throws
            // ArgumentException for it.
            Assert.Throws<ArgumentException>(() => CreateFactory().Create("bad host", 8006, "secret", "https"));
            // Still null, so the host is rejected before the generated factory is called.
            Assert.Null(_createdFor);
        }

        private AgentClientFactory CreateFactory()
        {
            // The shared _certificates collection is what the fake client exposes, so anything the
            // factory adds to it is visible to the assertions.
            _generatedClient.Returns("get_ClientCertificates", _certificates);
            var generatedFactory = new Fake<GeneratedAgentClientFactory>().On("Create", args =>
            {
                _createdFor = (Uri)args[0];
                return _generatedClient.Object;
            });
            var certificateService = new Fake<ICertificateService>().Returns("GetClientCertificate", _certificate);

            // Settings are real, read from the test's own folder, while the remaining dependencies
            // are fakes with nothing configured.
            return new AgentClientFactory(
                generatedFactory.Object,
                certificateService.Object,
                new CoreSettingsService(new ConfigurationService(_folder)),
                new Fake<IVSphereService>().Object,
                new Fake<IHyperVService>().Object,
                new Fake<IMetadataCacheService>().Object,
                new Fake<IRecoveryPointsProvider>().Object,
                new Fake<IEsxVirtualDiskReaderWriterFactory>().Object,
                new Fake<IVSphereMetadataCachingService>().Object,
                new Fake<IAgentsProvider>().Object,
                new Fake<ICompatibleOperatingSystemsProvider>().Object,
                new Fake<IEventGenerator>().Object,
                new Fake<IHyperVMetadataCachingService>().Object,
                new Fake<IVddkApiFactory>().Object,
                new Fake<IRemoteVolumeMetadataService>().Object,
                new Fake<IServicesContainer>().Object);
        }
    }
}
