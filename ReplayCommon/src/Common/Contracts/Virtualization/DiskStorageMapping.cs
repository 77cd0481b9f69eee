using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The datastore that one disk of an exported machine goes to.
    /// </summary>
    [DataContract(Name = "diskStorageMapping", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskStorageMapping
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "datastoreId")]
        public string DatastoreId { get; set; }
    }
}
