/*
 * Adds the target disk and the source disk's name to the child rollback status; the base lists
 * this type as known, so it deserializes where a ChildRollbackStatus is expected.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Rollback
{
    [DataContract(Name = "diskRollbackStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskRollbackStatus : ChildRollbackStatus
    {
        [DataMember(Name = "disk")]
        public DiskName Disk { get; set; }

        [DataMember(Name = "sourceDiskName")]
        public string SourceDiskName { get; set; }
    }
}
