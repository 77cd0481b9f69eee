using System;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Nas
{
    /// <summary>
    /// A file the cloud storage service has open for writing: its name and the id of this opening.
    /// </summary>
    [DataContract]
    public class FileHandleId
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Guid Id { get; set; }
    }
}
