// Stand-in for Windows integrated authentication (SSPI: Negotiate/NTLM/Kerberos) of the Replay Engine's clients, which
// can't be had here: Mono has no SSPI and its NegotiateStream is not implemented. Every client is refused.
using Replay.Core.Contracts.Sspi;

namespace Replay.Core.NativeWrapper.Sspi
{
    /// <summary>
    /// Creates the server side of one client's authentication handshake.
    /// </summary>
    public class SspiFactory : ISspiFactory
    {
        public ISspiServer CreateServer()
        {
            return new SspiServer();
        }
    }
}
