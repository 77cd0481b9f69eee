namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks for the copy of files from a volume image mounted on the Core into a folder.
    /// </summary>
    [DataContract]
    public class MountedVolumeFileRestoreJobRequest : ChildBackgroundJobRequest
    {
        public MountedVolumeFileRestoreJobRequest()
        {
            FileNames = new List<string>();
        }

        /// <summary>
        /// Gets or sets the paths of the files below the root of the volume.
        /// </summary>
        [DataMember]
        public List<string> FileNames { get; set; }

        /// <summary>
        /// Gets or sets the folder the volume image is mounted at.
        /// </summary>
        [DataMember]
        public string MountPoint { get; set; }

        [DataMember]
        public string TargetPath { get; set; }

        [DataMember]
        public string VolumeImageDisplayName { get; set; }

        /// <summary>
        /// Gets or sets what is told the path of each file restored.
        /// </summary>
        [IgnoreDataMember]
        public Action<string> FileRestoredNotifier { get; set; }
    }
}
