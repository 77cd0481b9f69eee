/*
 * Makes a path validator either for Windows, using credentials and a flag to ignore multiple
 * connections, or for Linux over SSH.
 */
using Replay.Common.SSHClient;

namespace Replay.Core.Implementation.Utilities.Storage
{
    public interface IPathAccessibilityValidatorFactory
    {
        IPathAccessibilityValidator CreateWindowsValidator(string userName, string password,
            bool ignoreMultipleConnections);
        IPathAccessibilityValidator CreateLinuxSshValidator(SshSessionParameters sshSessionParameters);
    }
}
