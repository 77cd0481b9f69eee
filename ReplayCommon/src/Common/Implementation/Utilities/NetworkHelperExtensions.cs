/*
 * Extension methods that let a host name string call NetworkHelper's static methods directly; each
 * passes the string through unchanged and returns NetworkHelper's result.
 */
namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// <see cref="NetworkHelper"/> on host name strings.
    /// </summary>
    public static class NetworkHelperExtensions
    {
        public static bool IsLocalHostStatic(this string hostName)
        {
            return NetworkHelper.IsLocalHostStatic(hostName);
        }

        public static string GetIPAddress(this string hostName)
        {
            return NetworkHelper.GetIPAddress(hostName);
        }
    }
}
