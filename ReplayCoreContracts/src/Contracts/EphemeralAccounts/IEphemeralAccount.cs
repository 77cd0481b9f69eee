using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.EphemeralAccounts
{
    /// <summary>
    /// A temporary local account; disposing it deletes the account.
    /// </summary>
    public interface IEphemeralAccount : IDisposable
    {
        string Domain { get; }

        string UserName { get; }

        string Password { get; }
    }
}
