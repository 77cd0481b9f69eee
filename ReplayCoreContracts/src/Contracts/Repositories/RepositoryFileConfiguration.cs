using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A file of a DVM repository as configured: its id, the device id of its file system and its
    /// specification.
    /// </summary>
    [DataContract]
    public class RepositoryFileConfiguration
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ushort FileSystemDeviceId { get; set; }

        [DataMember]
        public RepositoryFileSpecification Specification { get; set; }
    }
}
