using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IStagingAreaStorage
    {
        void CommitFileVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo);

        void Clear();

        void ClearAgent(Guid agentId);
    }
}
