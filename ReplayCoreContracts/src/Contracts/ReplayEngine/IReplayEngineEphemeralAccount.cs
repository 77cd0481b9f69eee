namespace Replay.Core.Contracts.ReplayEngine
{
    using System;

    /// <summary>
    /// A temporary account that an agent uses to connect to the replay engine.
    /// </summary>
    public interface IReplayEngineEphemeralAccount : IDisposable
    {
        string UserName { get; }

        string Password { get; }

        string Domain { get; }

        Guid AssociatedAgentId { get; }
    }
}
