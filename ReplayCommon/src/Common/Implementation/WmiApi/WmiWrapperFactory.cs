/*
 * Builds IWmiWrapper objects. The parameterless overload passes null for host, user and password.
 * The three-string overload forwards with validation off. The four-argument overload can call
 * ValidateConnect on the new wrapper before returning it. The scope-path overload passes the scope
 * path and authentication level through and never validates.
 */
using System.Management;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// Creates <see cref="WmiWrapper"/> connections.
    /// </summary>
    public class WmiWrapperFactory : IWmiWrapperFactory
    {
        public IWmiWrapper Create()
        {
            return new WmiWrapper(null, null, null);
        }

        public IWmiWrapper Create(string hostName, string userName, string password)
        {
            return Create(hostName, userName, password, false);
        }

        public IWmiWrapper Create(string hostName, string userName, string password, bool validateConnect)
        {
            var wrapper = new WmiWrapper(hostName, userName, password);
            // With validateConnect false this matches the three-string overload exactly.
            if (validateConnect)
            {
                wrapper.ValidateConnect();
            }

            return wrapper;
        }

        public IWmiWrapper Create(string hostName, string userName, string password, string scopePath, AuthenticationLevel authenticationLevel)
        {
            return new WmiWrapper(hostName, userName, password, scopePath, authenticationLevel);
        }
    }
}
