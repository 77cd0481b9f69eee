namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where the export of a volume to a virtual machine is: copying its blocks, or fixing up the
    /// exported machine afterwards.
    /// </summary>
    public enum ExportPhase
    {
        Exporting,
        Postprocessing
    }
}
