namespace Cloud.DRaaS.Common.Contracts.StorageServiceClientFactory
{
    /// <summary>
    /// Values the storage service clients are made with.
    /// </summary>
    public static class StorageServiceClientConstants
    {
        /// <summary>
        /// How many of the data blocks last sent the deduplicator of a client's requests remembers.
        /// </summary>
        public const uint DeduplicationWindowBlocks = 146u;
    }
}
