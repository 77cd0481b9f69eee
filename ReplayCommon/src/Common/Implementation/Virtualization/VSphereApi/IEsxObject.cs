namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// An object of the vSphere inventory.
    /// </summary>
    public interface IEsxObject
    {
        /// <summary>
        /// The managed object reference value, e.g. "vm-42".
        /// </summary>
        string Id { get; }

        string Name { get; }

        /// <summary>
        /// Id of the parent object in the inventory; null for the root folder.
        /// </summary>
        string ParentId { get; }

        /// <summary>
        /// True if the object is below <paramref name="ancestor"/> in the inventory.
        /// </summary>
        bool IsDescendantOf(IEsxObject ancestor);
    }
}
