namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// What a rollup does in one granularity cell of one agent: the chains of volume images to merge and those to delete.
    /// </summary>
    public class CellRollupPlan
    {
        public CellRollupPlan(
            AgentInfoSummary agentInfoSummary,
            GranularityCell cell,
            IEnumerable<IVolumeImage> allVolumeImages,
            IEnumerable<VolumeImagesChainCollection> chainsToMerge,
            IEnumerable<VolumeImagesChainCollection> chainsToDelete,
            RollupOperation operation)
        {
            AgentInfoSummary = agentInfoSummary;
            Cell = cell;
            AllVolumeImages = allVolumeImages;
            ChainsToMerge = chainsToMerge;
            ChainsToDelete = chainsToDelete;
            Operation = operation;
        }

        public AgentInfoSummary AgentInfoSummary { get; private set; }

        public GranularityCell Cell { get; private set; }

        /// <summary>
        /// Gets every volume image of the agent within the cell.
        /// </summary>
        public IEnumerable<IVolumeImage> AllVolumeImages { get; private set; }

        public IEnumerable<VolumeImagesChainCollection> ChainsToMerge { get; private set; }

        public IEnumerable<VolumeImagesChainCollection> ChainsToDelete { get; private set; }

        public RollupOperation Operation { get; private set; }

        /// <summary>
        /// Gets or sets the number of bytes the rollup of the cell processes.
        /// </summary>
        public ulong TotalBytesToDo { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes the progress of the cell shows to the user.
        /// </summary>
        public ulong TotalBytesToShow { get; set; }

        /// <summary>
        /// Gets the factor that turns processed bytes into shown bytes; 0 when nothing is to be done.
        /// </summary>
        public double TotalBytesProgressRatio
        {
            get { return TotalBytesToDo == 0 ? 0 : (double)TotalBytesToShow / TotalBytesToDo; }
        }
    }
}
