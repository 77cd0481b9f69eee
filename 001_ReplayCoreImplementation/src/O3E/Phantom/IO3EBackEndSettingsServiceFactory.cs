/*
 * Declares a factory that builds an IO3EBackEndServiceManager from an O3E server configuration and
 * a flag saying whether the server is the local host.
 */
using Replay.Common.O3E.Phantom.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public interface IO3EBackEndSettingsServiceFactory
    {
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "LocalHost", Justification = "Expected")]
        IO3EBackEndServiceManager Create(O3EServerConfiguration serverConfiguration, bool isLocalHost);
    }
}
