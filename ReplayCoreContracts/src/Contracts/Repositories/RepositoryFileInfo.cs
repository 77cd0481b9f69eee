/*
 * A serializable snapshot of one repository file, as IRepositoryFile.GetInfo returns it: its id,
 * specification and space statistics.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    [DataContract]
    public class RepositoryFileInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public RepositoryFileSpecification Specification { get; set; }

        [DataMember]
        public RepositoryFileStats Stats { get; set; }
    }
}
