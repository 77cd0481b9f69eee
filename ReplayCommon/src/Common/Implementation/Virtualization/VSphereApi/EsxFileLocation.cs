namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A file found on a datastore.
    /// </summary>
    public class EsxFileLocation
    {
        public string DatastoreId { get; set; }

        /// <summary>
        /// The path in datastore form, e.g. "[datastore1] vm/vm.vmdk".
        /// </summary>
        public string Path { get; set; }

        public string FileName { get; set; }

        public long FileSize { get; set; }
    }
}
