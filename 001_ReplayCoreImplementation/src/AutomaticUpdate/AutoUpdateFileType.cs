namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// The kind of update package, by the extension of its download link.
    /// </summary>
    public enum AutoUpdateFileType
    {
        Unknown,
        Exe,
        Zip
    }
}
