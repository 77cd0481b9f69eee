using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.VolumeImage
{
    /// <summary>
    /// The answer of a target Core asked whether it is still committing a replicated volume image.
    /// </summary>
    [Serializable]
    [DataContract(Name = "pokeVolumeImageCommittingProcessStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PokeVolumeImageCommittingProcessStatus
    {
        /// <summary>
        /// Whether the commit is still running.
        /// </summary>
        [DataMember(Name = "status")]
        public bool Status { get; set; }
    }
}
