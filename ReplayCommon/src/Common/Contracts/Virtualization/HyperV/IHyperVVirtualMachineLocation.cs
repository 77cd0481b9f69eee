namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVVirtualMachineLocation : IVirtualMachineLocation
    {
        string HyperVServerAddress { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>The folder on the host for the machine's virtual disks.</summary>
        string VirtualDisksLocation { get; }
    }
}
