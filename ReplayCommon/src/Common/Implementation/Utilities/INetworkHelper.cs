namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Network questions about host names, for classes that get it handed in.
    /// </summary>
    public interface INetworkHelper
    {
        /// <summary>Whether the host name or address names this machine.</summary>
        bool IsLocalHost(string hostName);
    }
}
