namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class AbstractVolumeFileSearchJobRequest
    {
    }
}
