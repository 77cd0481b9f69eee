/*
 * Pairs the status of a rollback with the status of the mount or dismount around it, so both come
 * back in one object.
 */
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Rollback
{
    [DataContract(Name = "rollbackMountDismountStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackMountDismountStatus
    {
        [DataMember(Name = "rollbackStatus")]
        public RollbackStatus RollbackStatus { get; set; }

        [DataMember(Name = "mountDismountStatus")]
        public MountDismountStatus MountDismountStatus { get; set; }
    }
}
