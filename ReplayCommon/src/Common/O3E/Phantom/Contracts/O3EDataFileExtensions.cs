namespace Replay.Common.O3E.Phantom.Contracts
{
    /// <summary>
    /// Reading helpers of a data file.
    /// </summary>
    public static class O3EDataFileExtensions
    {
        /// <summary>Starts reading the file; the caller disposes the reader.</summary>
        public static IO3EDataFileReader OpenForRead(this IO3EDataFile dataFile)
        {
            return dataFile.StartReading();
        }
    }
}
