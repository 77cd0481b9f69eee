// Stand-in for Windows integrated authentication (SSPI: Negotiate/NTLM/Kerberos) of the Replay Engine's clients, which
// can't be had here: Mono has no SSPI and its NegotiateStream is not implemented. Every client is refused.
using System;
using System.Security.Authentication;
using System.Security.Principal;
using Replay.Core.Contracts.Sspi;

namespace Replay.Core.NativeWrapper.Sspi
{
    /// <summary>
    /// Takes the client's first token and refuses it: no Windows security package can check it here, so no client is
    /// ever authenticated and <see cref="AuthenticatedUser"/> stays null.
    /// </summary>
    public sealed class SspiServer : ISspiServer
    {
        public IPrincipal AuthenticatedUser
        {
            get { return null; }
        }

        public void Authenticate(Action<bool, byte[]> sendResponse, Func<byte[]> receiveRequest)
        {
            receiveRequest();
            throw new AuthenticationException(
                "Windows integrated authentication (SSPI) is not available on this platform; the client is refused.");
        }

        public void Dispose()
        {
        }
    }
}
