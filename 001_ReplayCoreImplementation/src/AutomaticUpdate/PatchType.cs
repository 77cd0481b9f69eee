namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Patch type
    /// </summary>
    public enum PatchType
    {
        /// <summary>
        /// Regular
        /// </summary>
        Normal,

        /// <summary>
        /// Experimental
        /// </summary>
        Experimental,

        /// <summary>
        /// Diagnostic
        /// </summary>
        Diagnostic
    }
}
