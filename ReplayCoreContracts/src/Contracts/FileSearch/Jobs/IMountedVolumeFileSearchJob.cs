namespace Replay.Core.Contracts.FileSearch.Jobs
{
    using System;

    public interface IMountedVolumeFileSearchJob
    {
    }
}
