namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// Creates the loader that suits a repository.
    /// </summary>
    public interface IRecoveryPointsLoaderFactory
    {
        IRecoveryPointsLoader Create(IRepository repository);
    }
}
