namespace Replay.Core.Implementation.Rollup
{
    using Replay.Core.Contracts.Rollup;
    using Replay.Logging;

    /// <summary>
    /// The log of the rollups: a logger of its own, so that rollups can be traced apart from the rest of the Core.
    /// </summary>
    public class RollupLogger : IRollupLogger
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetLogger("Rollup");

        public bool IsLoggingEnabled
        {
            get { return _logger.IsDebugEnabled; }
        }

        public void Debug(string message)
        {
            _logger.Debug(message);
        }

        public void Debug(string format, params object[] args)
        {
            _logger.Debug(format, args);
        }
    }
}
