namespace Replay.Core.Contracts.ReplayEngine
{
    using System;

    public interface IReplayEngineService
    {
    }
}
