/*
 * Checks how CoreClientFactory sets up a client for a remote Core from the credentials it is
 * given. Each test builds the factory over interface fakes, and the inner factory hands back one
 * client fake. That client logs every call into _calls as a method name followed by its arguments,
 * and its ClientCertificates getter returns _certificates, so both record what the factory did to
 * the client. Core settings are read from a configuration folder unique to the test class
 * instance, and Dispose deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Replay.Core.Client;
using Replay.Core.Contracts.Cores;
using Replay.Core.Implementation.Cores;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class CoreClientFactoryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder, call log and
        /// certificate collection.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-client-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<object[]> _calls = new List<object[]>();
        private readonly X509CertificateCollection _certificates = new X509CertificateCollection();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void ClientToRemoteCoreGetsDomainCredentialsCertificateAndTimeouts()
        {
            var certificate = new X509Certificate2();
            var factory = CreateFactory(certificate);

            var client = factory.Create(new Uri("https://remote:8006/"), new CoreCredentials { UserName = "DOMAIN\\user", PasswordDecrypted = "secret" });

            Assert.NotNull(client);
            var credential = (NetworkCredential)Assert.Single(_calls.FindAll(x => (string)x[0] == "UseSpecificCredentials"))[1];
            Assert.Equal("user", credential.UserName);
            Assert.Equal("DOMAIN", credential.Domain);
            Assert.Equal("secret", credential.Password);
            Assert.Same(certificate, Assert.Single(_certificates.Cast()));
            Assert.Contains(_calls, x => (string)x[0] == "set_TimeoutSettings");
        }

        [Fact]
        public void ServiceCredentialsAndMissingCertificate()
        {
            var factory = CreateFactory(null);

            // The null client certificate makes Create throw, yet the call log still holds
            // UseDefaultCredentials. So the credentials are chosen before the certificate is
            // needed, and the given user name is not used.
            Assert.Throws<ArgumentException>(() => factory.Create(new Uri("https://remote:8006/"), new CoreCredentials { UseCoreServiceCredentials = true, UserName = "ignored" }));
            Assert.Contains(_calls, x => (string)x[0] == "UseDefaultCredentials");
            Assert.DoesNotContain(_calls, x => (string)x[0] == "UseSpecificCredentials");
        }

        private CoreClientFactory CreateFactory(X509Certificate2 certificate)
        {
            var client = InterfaceFake.Create<ICoreClient>(new Dictionary<string, object> { { "get_ClientCertificates", _certificates } }, _calls);
            // This fake records no calls and answers Create with the same client fake, whatever
            // the arguments.
            var generatedFactory = InterfaceFake.Create<Replay.Core.Client.ICoreClientFactory>(new Dictionary<string, object> { { "Create", client } });
            var certificateService = InterfaceFake.Create<ICertificateService>(new Dictionary<string, object> { { "GetClientCertificate", certificate } });
            var settings = new CoreSettingsService(new ConfigurationService(_folder));
            return new CoreClientFactory(generatedFactory, certificateService, settings);
        }
    }

    internal static class CertificateCollectionExtensions
    {
        /// <summary>
        /// Yields the items of the non-generic collection typed as X509Certificate, so that xUnit's
        /// Assert.Single can take them.
        /// </summary>
        public static IEnumerable<X509Certificate> Cast(this X509CertificateCollection collection)
        {
            foreach (X509Certificate certificate in collection)
            {
                yield return certificate;
            }
        }
    }
}
