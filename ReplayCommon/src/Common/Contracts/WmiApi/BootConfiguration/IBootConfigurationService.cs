namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Access to Windows boot configuration data (BCD) stores.
    /// </summary>
    public interface IBootConfigurationService
    {
        /// <summary>
        /// Creates a new store in the file <paramref name="storeFilePath"/>; an existing file is replaced when <paramref name="overwrite"/> is set.
        /// </summary>
        IBcdStore CreateStore(string storeFilePath, bool overwrite);

        /// <summary>
        /// Opens the store the running system boots from.
        /// </summary>
        IBcdStore OpenSystemStore();
    }
}
