namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// One place a recovery item may be copied from: a path on the recovery partition or on the
    /// system partition, with its rank among the item's candidates (1 first).
    /// </summary>
    public class BmrSourceFileInfo
    {
        public BmrSourceFileInfo(string sourcePath, bool isLocatedOnSystemPartition, int priority)
        {
            SourcePath = sourcePath;
            IsLocatedOnSystemPartition = isLocatedOnSystemPartition;
            Priority = priority;
        }

        public string SourcePath { get; private set; }

        public bool IsLocatedOnSystemPartition { get; private set; }

        public int Priority { get; private set; }
    }
}
