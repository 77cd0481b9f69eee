using System;
using System.Globalization;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Where the volume images of a transfer are built before they are committed into their agent's
    /// files: each image gets an index file of its own in the staging storage, filed under its
    /// agent, volume and epoch.
    /// </summary>
    public class StagingArea : IStagingArea
    {
        private readonly IStagingAreaStorage _stagingAreaStorage;

        public StagingArea(IStagingAreaStorage stagingAreaStorage)
        {
            _stagingAreaStorage = stagingAreaStorage;
        }

        public IStagingAreaStorage StagingAreaStorage
        {
            get { return _stagingAreaStorage; }
        }

        public IFileVersionRawBuilder CreateBaseVolumeImage(VolumeImageBuilderParameters builderParameters, AgentAssociation agentAssociation, IFile file, FileVersionParameters fileVersionParameters)
        {
            return (IFileVersionRawBuilder)_stagingAreaStorage.CreateBaseFileVersion(
                CreateFileVersionInfo(builderParameters, agentAssociation), file, fileVersionParameters);
        }

        public IFileVersionRawBuilder CreateIncrementalVolumeImage(VolumeImageBuilderParameters builderParameters, AgentAssociation agentAssociation, IFile file, FileVersionParameters fileVersionParameters)
        {
            return (IFileVersionRawBuilder)_stagingAreaStorage.CreateIncrementalVersion(
                CreateFileVersionInfo(builderParameters, agentAssociation), file, fileVersionParameters);
        }

        public void Clear()
        {
            _stagingAreaStorage.Clear();
        }

        public void ClearAgent(Guid agentId)
        {
            _stagingAreaStorage.ClearAgent(agentId);
        }

        /// <summary>
        /// The agent comes from the association stored with the agent's directory, falling back to
        /// the builder's; the epoch is the image number.
        /// </summary>
        private static StagingAreaFileVersionInfo CreateFileVersionInfo(VolumeImageBuilderParameters builderParameters, AgentAssociation agentAssociation)
        {
            var agentId = agentAssociation != null ? agentAssociation.AgentId : builderParameters.AgentId;
            return new StagingAreaFileVersionInfo
            {
                AgentId = agentId.ToString(),
                VolumeId = builderParameters.Header.Name.ToString(),
                EpochNumber = builderParameters.Header.ReplayInfo.Number
            };
        }
    }
}
