namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// Keeps the machines found on the network while the appliance's first-time setup offers them.
    /// </summary>
    public interface INetworkScannerCacheService
    {
        /// <summary>
        /// Stops keeping them (the first-time setup is done).
        /// </summary>
        void StopCaching();
    }
}
