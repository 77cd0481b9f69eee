using System;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// A folder of a repository (its data or metadata path) where the repositories' configuration file is
    /// kept, with the credentials of its share when it is a network path.
    /// </summary>
    public class RepositoryDirectoryInfo : ICloneable
    {
        public RepositoryDirectoryInfo(Guid repositoryId)
        {
            RepositoryId = repositoryId;
        }

        public RepositoryDirectoryInfo(RepositoryDirectory repositoryDirectory)
            : this(repositoryDirectory.RepositoryGuid)
        {
            Path = repositoryDirectory.Path;
            IsNetworkPath = repositoryDirectory.IsUncPath;
            NetworkUserName = repositoryDirectory.NetworkUserName;
            NetworkPassword = repositoryDirectory.NetworkPassword;
        }

        public Guid RepositoryId { get; private set; }

        public string Path { get; set; }

        public bool IsNetworkPath { get; set; }

        public string NetworkUserName { get; set; }

        public string NetworkPassword { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
