namespace Replay.Core.Contracts.RecoveryPoints.ExportJobs
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class ExportVolumeImagesTreeJobRequest
    {
    }
}
