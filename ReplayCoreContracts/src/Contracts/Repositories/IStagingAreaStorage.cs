using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Keeps versions being built in the staging area (an index file per version, listed in the
    /// agent's staging directory) until they are committed or cleared.
    /// </summary>
    public interface IStagingAreaStorage
    {
        IFileVersionBuilderBase CreateBaseFileVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo, IFile file, FileVersionParameters fileVersionParameters);

        IFileVersionBuilderBase CreateIncrementalVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo, IFile file, FileVersionParameters fileVersionParameters);

        void CommitFileVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo);

        void Clear();

        void ClearAgent(Guid agentId);
    }
}
