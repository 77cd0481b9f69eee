using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// Where an edition may archive.
    /// </summary>
    [DataContract(Name = "archiveLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ArchiveLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "canArchiveToCloud")]
        public bool CanArchiveToCloud { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
