using System;
using System.Collections.Generic;
using System.Globalization;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public interface IRepositoryStateChecker
    {
        void ValidateRepositoryAvailable(Guid repositoryId);
    }
}
