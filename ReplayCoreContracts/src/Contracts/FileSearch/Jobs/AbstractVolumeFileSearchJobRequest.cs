namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Runtime.Serialization;
    using System.Threading;
    using Replay.Common.Contracts.CollectionDataContracts;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks for the search for files in one volume image, as a part of a search.
    /// </summary>
    [DataContract]
    public abstract class AbstractVolumeFileSearchJobRequest : ChildBackgroundJobRequest
    {
        [IgnoreDataMember]
        public IVolumeImage VolumeImage { get; set; }

        [DataMember]
        public StringCollection FileMasks { get; set; }

        /// <summary>
        /// Gets or sets the folders to search, below the root of the volume; an empty one means the whole volume.
        /// </summary>
        [DataMember]
        public StringCollection Locations { get; set; }

        [DataMember]
        public bool IsIncludingSubdirectories { get; set; }

        [IgnoreDataMember]
        public Func<FoundFileInfoInternal, bool> FileMatchCallback { get; set; }

        [IgnoreDataMember]
        public Func<bool> IsInterrupting { get; set; }

        /// <summary>
        /// Gets or sets the handle the search waits on while it is paused.
        /// </summary>
        [IgnoreDataMember]
        public WaitHandle Proceed { get; set; }

        [IgnoreDataMember]
        public Action<uint, uint, string> CurrentPhaseNotifier { get; set; }
    }
}
