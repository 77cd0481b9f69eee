namespace Replay.Core.Implementation.Exchange
{
    /// <summary>
    /// The phases an Exchange check job (mountability or checksum) shows while it runs.
    /// </summary>
    public static class ExchangeCheckPhase
    {
        public const string Initializing = "Initializing";

        public const string DeterminingDataToCheck = "Determining data to check";

        public const string Mounting = "Mounting volume images";

        public const string Checking = "Checking databases";
    }
}
