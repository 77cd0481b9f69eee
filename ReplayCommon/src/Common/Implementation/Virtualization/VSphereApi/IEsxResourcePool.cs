namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A resource pool of the inventory.
    /// </summary>
    public interface IEsxResourcePool : IEsxObject
    {
        string ComputeResourceId { get; }
    }
}
