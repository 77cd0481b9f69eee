namespace Replay.Core.Contracts.RecoveryPoints
{
    /// <summary>
    /// A map of the index entries of a volume image, shared by reference count between its users
    /// (a local mount holds one while it is mounted).
    /// </summary>
    public interface IIndexEntriesMapBase
    {
        /// <summary>
        /// Gives back the reference the holder took; the map is freed when the last holder releases it.
        /// </summary>
        void Release();
    }
}
