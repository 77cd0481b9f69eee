namespace Replay.Core.Contracts.Appliance.Virtual
{
    /// <summary>
    /// Chooses how the identifier of a virtual appliance is read.
    /// </summary>
    public interface IVirtualApplianceIdentifierProviderFactory
    {
        IVirtualApplianceIdentifierProvider GetProvider();
    }
}
