using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Where versions of a DVM repository are built before they are committed to their files.
    /// </summary>
    public interface IStagingArea
    {
        IStagingAreaStorage StagingAreaStorage { get; }

        IFileVersionRawBuilder CreateBaseVolumeImage(VolumeImageBuilderParameters builderParameters, AgentAssociation agentAssociation, IFile file, FileVersionParameters fileVersionParameters);

        IFileVersionRawBuilder CreateIncrementalVolumeImage(VolumeImageBuilderParameters builderParameters, AgentAssociation agentAssociation, IFile file, FileVersionParameters fileVersionParameters);

        /// <summary>
        /// Removes every version left in the staging area.
        /// </summary>
        void Clear();

        /// <summary>
        /// Removes the versions of one agent left in the staging area.
        /// </summary>
        void ClearAgent(Guid agentId);
    }
}
