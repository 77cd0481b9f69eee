using System;

namespace Cloud.DRaaS.Common.Contracts.CloudStorage
{
    /// <summary>
    /// How the cloud storage names the files beside a snapshot file.
    /// </summary>
    public static class StorageFileNames
    {
        private const string WritableSuffix = ".writable";

        /// <summary>
        /// The file that takes the writes made over the snapshot file (a mount that writes).
        /// </summary>
        public static string GetWritableFileName(string snapshotFileName)
        {
            if (string.IsNullOrEmpty(snapshotFileName))
                throw new ArgumentNullException("snapshotFileName");
            return snapshotFileName + WritableSuffix;
        }
    }
}
