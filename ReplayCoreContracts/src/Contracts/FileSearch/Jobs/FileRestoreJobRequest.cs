namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks for the restore of files found by a search into a folder of the Core, one volume image after another.
    /// </summary>
    [DataContract]
    public class FileRestoreJobRequest : BackgroundJobRequest
    {
        public FileRestoreJobRequest()
        {
            FileNamesByVolumeImageId = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Gets or sets the paths of the files below the root of their volume, by the id of the volume image holding them.
        /// </summary>
        [DataMember]
        public Dictionary<string, List<string>> FileNamesByVolumeImageId { get; set; }

        [DataMember]
        public string TargetPath { get; set; }

        /// <summary>
        /// Gets or sets what is told the path of each file restored.
        /// </summary>
        [IgnoreDataMember]
        public Action<string> FileRestoredNotifier { get; set; }
    }
}
