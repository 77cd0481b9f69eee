namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks for the job that searches for files in the recovery points of an agent.
    /// </summary>
    [DataContract]
    public class FileSearchJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public FileSearchRequest ServiceRequest { get; set; }

        /// <summary>
        /// Gets or sets what is called for each file found; returning false stops the search.
        /// </summary>
        [IgnoreDataMember]
        public Func<FoundFileInfoInternal, bool> FileMatchCallback { get; set; }

        /// <summary>
        /// Gets or sets what tells the search to stop quietly.
        /// </summary>
        [IgnoreDataMember]
        public Func<bool> IsInterrupting { get; set; }

        /// <summary>
        /// Gets or sets what is told the directories and files visited so far and the current directory.
        /// </summary>
        [IgnoreDataMember]
        public Action<uint, uint, string> CurrentPhaseNotifier { get; set; }

        /// <summary>
        /// Gets or sets what is told of each volume image as its search starts.
        /// </summary>
        [IgnoreDataMember]
        public Action<IVolumeImage> VolumeImageNotifier { get; set; }
    }
}
