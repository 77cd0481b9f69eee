/*
 * Rollback status for one volume; it adds to the shared child status the volume's name and the
 * name of its source volume.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Rollback
{
    [DataContract(Name = "volumeRollbackStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRollbackStatus : ChildRollbackStatus
    {
        [DataMember(Name = "volume")]
        public VolumeName Volume { get; set; }

        [DataMember(Name = "sourceVolumeName")]
        public string SourceVolumeName { get; set; }
    }
}
