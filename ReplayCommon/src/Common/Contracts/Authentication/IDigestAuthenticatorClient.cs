using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Authentication
{
    /// <summary>
    /// Answers the digest challenge of a protected machine's data service with the transfer's id
    /// and key.
    /// </summary>
    public interface IDigestAuthenticatorClient
    {
        string UserName { get; }

        /// <summary>
        /// The response to a challenge: the hash of the user name, the challenge and the key.
        /// </summary>
        byte[] CreateResponse(byte[] challenge);
    }
}
