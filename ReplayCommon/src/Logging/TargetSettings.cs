namespace Replay.Logging
{
    /// <summary>
    /// Settings of the log file: the size above which it is archived, and how many archives are kept.
    /// </summary>
    public class TargetSettings
    {
        public long ArchiveAboveSize { get; set; }

        public int MaxArchiveFiles { get; set; }
    }
}
