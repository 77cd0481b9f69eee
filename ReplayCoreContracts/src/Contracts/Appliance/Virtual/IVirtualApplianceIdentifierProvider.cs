namespace Replay.Core.Contracts.Appliance.Virtual
{
    /// <summary>
    /// Reads the identifier of a virtual appliance from the virtual machine it runs in.
    /// </summary>
    public interface IVirtualApplianceIdentifierProvider
    {
        string GetVirtualApplianceId();
    }
}
