namespace Replay.Core.Contracts.Repositories
{
    using System;
    using Replay.Common.Contracts.Repositories;

    /// <summary>
    /// A repository that stores recovery points.
    /// </summary>
    public interface IRepository
    {
        Guid Id { get; }

        RepositoryType RepositoryType { get; }
    }
}
