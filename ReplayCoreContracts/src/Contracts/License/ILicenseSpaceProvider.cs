namespace Replay.Core.Contracts.License
{
    /// <summary>
    /// How much of the storage space that the licence allows is not used yet.
    /// </summary>
    public interface ILicenseSpaceProvider
    {
        ulong GetUnusedLicensedSpace();
    }
}
