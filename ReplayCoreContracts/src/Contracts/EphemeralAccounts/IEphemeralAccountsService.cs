using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.EphemeralAccounts
{
    /// <summary>
    /// Creates temporary local accounts, for example for an agent that mounts recovery points over
    /// the Replay Engine.
    /// </summary>
    public interface IEphemeralAccountsService
    {
        /// <summary>
        /// Creates an account whose name starts with the prefix and that has a random password.
        /// </summary>
        IEphemeralAccount GenerateEphemeralAccount(string userNamePrefix);
    }
}
