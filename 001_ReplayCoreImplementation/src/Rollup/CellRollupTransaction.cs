namespace Replay.Core.Implementation.Rollup
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// What the rollup of a cell is about to change in a repository, kept with the agent while the change is made, so
    /// that a rollup interrupted (by a crash, say) is finished or undone when the repository is next loaded.
    /// </summary>
    [DataContract]
    public class CellRollupTransaction
    {
        public CellRollupTransaction()
        {
            FileVersionNumbersToCommit = new List<ulong>();
            FileVersionNumbersToDelete = new List<ulong>();
            OriginalFileVersionDependencies = new List<FileVersionDependency>();
        }

        /// <summary>
        /// Gets or sets the numbers of the merged versions, which are committed at the end.
        /// </summary>
        [DataMember(Order = 1)]
        public List<ulong> FileVersionNumbersToCommit { get; set; }

        /// <summary>
        /// Gets or sets the numbers of the versions the merge made obsolete, which are deleted at the end.
        /// </summary>
        [DataMember(Order = 2)]
        public List<ulong> FileVersionNumbersToDelete { get; set; }

        /// <summary>
        /// Gets or sets the links between versions as they were before the merge; emptied once the links are rewritten.
        /// </summary>
        [DataMember(Order = 3)]
        public List<FileVersionDependency> OriginalFileVersionDependencies { get; set; }

        /// <summary>
        /// Gets whether the transaction changes nothing.
        /// </summary>
        public bool IsEmpty
        {
            get { return !FileVersionNumbersToCommit.Any() && !FileVersionNumbersToDelete.Any(); }
        }

        /// <summary>
        /// Gets whether the links between versions were already rewritten (the original links are no longer kept), so
        /// that an interrupted rollup is to be finished rather than undone.
        /// </summary>
        public bool AreFileVersionDependenciesWereUpdated
        {
            get { return OriginalFileVersionDependencies == null || !OriginalFileVersionDependencies.Any(); }
        }
    }
}
