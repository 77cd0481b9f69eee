namespace Replay.Core.Contracts.ReplayEngine
{
    using System;
    using Replay.Core.Contracts.EphemeralAccounts;

    /// <summary>
    /// A temporary account that an agent uses to connect to the replay engine (user name, password
    /// and domain of the ephemeral account it wraps).
    /// </summary>
    public interface IReplayEngineEphemeralAccount : IEphemeralAccount
    {
        Guid AssociatedAgentId { get; }
    }
}
