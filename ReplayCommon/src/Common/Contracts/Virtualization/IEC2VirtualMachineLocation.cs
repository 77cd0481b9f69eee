namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual machine is exported to in Amazon EC2: the cloud account whose keys open the EC2 service.
    /// </summary>
    public interface IEC2VirtualMachineLocation : IVirtualMachineLocation
    {
        /// <summary>The id (a GUID) of the Amazon cloud account.</summary>
        string CloudAccountId { get; }
    }
}
