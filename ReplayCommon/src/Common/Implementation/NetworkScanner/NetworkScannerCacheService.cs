namespace Replay.Common.Implementation.NetworkScanner
{
    using Replay.Common.Contracts.NetworkScanner;
    using Replay.Logging;

    /// <summary>
    /// Whether the machines found on the network are still kept for the first-time setup: until it is done.
    /// </summary>
    public class NetworkScannerCacheService : INetworkScannerCacheService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private volatile bool _isCaching = true;

        public bool IsCaching
        {
            get { return _isCaching; }
        }

        public void StopCaching()
        {
            if (_isCaching)
            {
                _isCaching = false;
                _logger.Info("The machines found on the network are no longer kept: the first-time setup is done");
            }
        }
    }
}
