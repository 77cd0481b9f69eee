using System.Management;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Creates WMI connections: to the local machine, or to a remote one with credentials.
    /// </summary>
    public interface IWmiWrapperFactory
    {
        /// <summary>A connection to the local machine.</summary>
        IWmiWrapper Create();

        IWmiWrapper Create(string hostName, string userName, string password);

        /// <param name="validateConnect">Connect at once, so that a wrong host or credentials throw here.</param>
        IWmiWrapper Create(string hostName, string userName, string password, bool validateConnect);

        IWmiWrapper Create(string hostName, string userName, string password, string scopePath, AuthenticationLevel authenticationLevel);
    }
}
