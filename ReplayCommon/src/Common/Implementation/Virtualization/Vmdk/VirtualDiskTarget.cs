namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// Which disk of a snapshot hierarchy an operation goes to.
    /// </summary>
    public enum VirtualDiskTarget
    {
        /// <summary>
        /// The disk the snapshot path names (the state to read or restore).
        /// </summary>
        Target,

        /// <summary>
        /// The base disk of the hierarchy.
        /// </summary>
        Base,

        /// <summary>
        /// Whichever disk the operation applies to (a disk without a hierarchy).
        /// </summary>
        Any
    }
}
