namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where an exported virtual machine goes.
    /// </summary>
    public interface IVirtualMachineLocation
    {
        string Name { get; set; }

        string Description { get; set; }

        /// <summary>The name of the kind of export target, shown to a person.</summary>
        string DisplayExportTypeName { get; }
    }
}
