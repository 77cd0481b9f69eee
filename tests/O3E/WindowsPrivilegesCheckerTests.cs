/*
 * Checks the privilege checks made before a storage server is deployed to a Windows machine. A
 * missing or empty user name or password never counts as an administrator, whether the host is
 * remote or null. The registry is reachable with any account on the local machine, given as null
 * or as localhost. A remote registry that cannot be opened counts as unreachable.
 */
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// The privilege checks before a storage server is deployed to a Windows machine.
    /// </summary>
    public class WindowsPrivilegesCheckerTests
    {
        /// <summary>
        /// Each case leaves out exactly one credential, as either null or empty.
        /// </summary>
        [Theory]
        [InlineData(null, "password")]
        [InlineData("", "password")]
        [InlineData("administrator", null)]
        [InlineData("administrator", "")]
        public void AnAccountWithoutNameOrPasswordIsNoAdministrator(string user, string password)
        {
            var checker = new WindowsPrivilegesChecker(null);

            Assert.False(checker.IsUserAdmin("10.0.0.1", user, password));
            // A null host gets the same answer, so missing credentials are refused locally as
            // well.
            Assert.False(checker.IsUserAdmin(null, user, password));
        }

        [Fact]
        public void TheLocalRegistryIsReachableWithAnyAccount()
        {
            var checker = new WindowsPrivilegesChecker(null);

            Assert.True(checker.IsUserHasAccessToRemoteRegistry(null, "someone", "secret"));
            // A domain-qualified user name on localhost is also treated as the local machine.
            Assert.True(checker.IsUserHasAccessToRemoteRegistry("localhost", @"domain\someone", "secret"));
        }

        [Fact]
        public void ARemoteRegistryThatCannotBeOpenedIsNotReachable()
        {
            var checker = new WindowsPrivilegesChecker(null);

            // Failing to open the remote registry must produce false, not an exception that
            // escapes.
            Assert.False(checker.IsUserHasAccessToRemoteRegistry("192.0.2.1", "someone", "secret"));
        }
    }
}
