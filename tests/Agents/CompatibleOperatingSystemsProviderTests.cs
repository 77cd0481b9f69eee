/*
 * Checks which operating-system names the provider accepts for each type of machine. The provider
 * is built without dependencies and takes a type and a free-text name.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class CompatibleOperatingSystemsProviderTests
    {
        private readonly CompatibleOperatingSystemsProvider _provider = new CompatibleOperatingSystemsProvider();

        [Fact]
        public void ClusterOnLinuxIsRejectedButOnWindowsAccepted()
        {
            Assert.False(_provider.IsOperatingSystemSupported(AgentType.ClusterAgent, "Ubuntu Linux (64-bit)"));
            Assert.True(_provider.IsOperatingSystemSupported(AgentType.ClusterAgent, "Microsoft Windows Server 2012 R2 (64-bit)"));
        }

        [Fact]
        public void UnrecognizedOperatingSystemIsAccepted()
        {
            Assert.True(_provider.IsOperatingSystemSupported(AgentType.HyperVManagerAgent, "Plan 9"));
            // A null name is accepted, like an unrecognized one.
            Assert.True(_provider.IsOperatingSystemSupported(AgentType.HyperVManagerAgent, null));
        }

        [Fact]
        public void AgentTypeWithoutRestrictionsAcceptsLinux()
        {
            Assert.True(_provider.IsOperatingSystemSupported(AgentType.ProtectedAgent, "Red Hat Enterprise Linux 8"));
        }
    }
}
