/*
 * Checks a user's rights on a host from plain credentials; each check returns a bool.
 */
namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment
{
    public interface IWindowsPrivilegesChecker
    {
        bool IsUserHasAccessToRemoteRegistry(string host, string userName, string password);
        bool IsUserAdmin(string host, string userName, string password);
    }
}
