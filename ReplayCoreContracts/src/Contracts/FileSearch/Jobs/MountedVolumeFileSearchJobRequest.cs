namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks for the search for files in a volume image mounted on the Core.
    /// </summary>
    [DataContract]
    public class MountedVolumeFileSearchJobRequest : AbstractVolumeFileSearchJobRequest
    {
        /// <summary>
        /// Gets or sets the folder the volume image is mounted at.
        /// </summary>
        [DataMember]
        public string VolumeMountPath { get; set; }
    }
}
