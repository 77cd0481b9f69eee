namespace Replay.Core.Contracts.RecoveryPoints.ExportJobs
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to write the tree of the volume images of agents into a text file.
    /// </summary>
    [DataContract]
    public class ExportVolumeImagesTreeJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public string FilePath { get; set; }
    }
}
