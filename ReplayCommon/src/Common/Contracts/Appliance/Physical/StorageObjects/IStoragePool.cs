namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// The disks of an enclosure that a virtual disk is made of.
    /// </summary>
    public interface IStoragePool
    {
        IEnclosure Enclosure { get; }
    }
}
