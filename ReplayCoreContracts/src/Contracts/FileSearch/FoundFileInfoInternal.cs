namespace Replay.Core.Contracts.FileSearch
{
    using System;

    /// <summary>
    /// A file found by a search job, as it hands it to the search.
    /// </summary>
    public class FoundFileInfoInternal : FoundFileInfo
    {
    }
}
