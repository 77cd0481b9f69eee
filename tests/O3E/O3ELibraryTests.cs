/*
 * Checks the availability probe of O3ELibrary against loopback, and the exception type the
 * registry service throws for a key that does not exist. The probe tests start or omit a listener
 * on O3ELibrary.ServerPort, so they need that port free on the machine running them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation.Internal;
using O3ECredentials = Replay.Common.O3E.Phantom.Contracts.O3ECredentials;
using Replay.Common.O3E.Phantom.Implementation;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Reaching a storage server before a session: its O3E port answering or not, and the registry
    /// of the machine it runs on.
    /// </summary>
    public class O3ELibraryTests
    {
        [Fact]
        public void AServerListeningOnItsO3EPortIsAvailable()
        {
            // The fixed server port is bound, not an ephemeral one, because the probe takes only a
            // host and checks that port.
            var listener = new TcpListener(IPAddress.Loopback, O3ELibrary.ServerPort);
            listener.Start();
            try
            {
                Assert.True(O3ELibrary.CheckIfServerIsAvailable(new O3ECredentials { Host = "127.0.0.1" }));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AHostWithNothingOnTheO3EPortOrNoHostIsNotAvailable()
        {
            // With no listener the port refuses and the probe answers false, as it does for an
            // empty host; a null credentials object instead throws ArgumentNullException.
            Assert.False(O3ELibrary.CheckIfServerIsAvailable(new O3ECredentials { Host = "127.0.0.1" }));
            Assert.False(O3ELibrary.CheckIfServerIsAvailable(new O3ECredentials { Host = string.Empty }));
            Assert.Throws<ArgumentNullException>(() => O3ELibrary.CheckIfServerIsAvailable(null));
        }

        [Fact]
        public void AMissingRegistryKeyIsARegistryServiceError()
        {
            using (var registry = new O3ERegistryService())
            {
                // A random suffix makes sure the key does not exist, so both reading and writing
                // must fail with O3ERegistryServiceException; SetValue does not create the missing
                // key.
                var keyPath = @"SOFTWARE\P4Tests\Missing" + Guid.NewGuid().ToString("N");

                Assert.Throws<O3ERegistryServiceException>(() => registry.EnumValues(keyPath));
                Assert.Throws<O3ERegistryServiceException>(() => registry.SetValue(keyPath, "name", "value"));
            }
        }
    }
}
