using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace Replay.Core.Contracts.Sspi
{
    /// <summary>
    /// The server side of a Windows (SSPI) authentication handshake.
    /// </summary>
    public interface ISspiServer : IDisposable
    {
        /// <summary>
        /// The user the client authenticated as; null before Authenticate succeeded.
        /// </summary>
        IPrincipal AuthenticatedUser { get; }

        /// <summary>
        /// Runs the handshake: receiveRequest returns the client's next token, sendResponse sends a
        /// token back and tells whether the handshake is done.
        /// </summary>
        void Authenticate(Action<bool, byte[]> sendResponse, Func<byte[]> receiveRequest);
    }
}
