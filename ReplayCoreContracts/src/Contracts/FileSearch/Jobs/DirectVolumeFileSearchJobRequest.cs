namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks for the search for files in an NTFS volume image read directly, without mounting it.
    /// </summary>
    [DataContract]
    public class DirectVolumeFileSearchJobRequest : AbstractVolumeFileSearchJobRequest
    {
    }
}
