using System;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Common.Implementation.Exchange
{
    /// <summary>
    /// Finds where an Exchange library lies on the Exchange server that the metadata describes.
    /// </summary>
    public static class ExchangeDllResolver
    {
        /// <summary>
        /// Returns the full path, on the Exchange server, of the library named <paramref name="fileName"/>:
        /// the libraries lie in the folder that the metadata gives as install path (its "bin" folder).
        /// </summary>
        public static string ResolveFileName(string fileName, ExchangeMetadata metadata)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (metadata == null || metadata.ExchangeServer == null || String.IsNullOrEmpty(metadata.ExchangeServer.InstallPath))
            {
                throw new ArgumentException("The Exchange metadata has no install path.", "metadata");
            }

            // The path is one of the remote (Windows) machine, so it is joined with its separator.
            return metadata.ExchangeServer.InstallPath.TrimEnd('\\') + "\\" + fileName;
        }
    }
}
