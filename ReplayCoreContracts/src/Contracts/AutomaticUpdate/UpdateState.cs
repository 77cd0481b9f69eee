/*
 * Flat snapshot of automatic-update status with no behavior of its own. Both versions are
 * System.Version, so ProductVersion's fallback to 0.0 does not apply here.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// What the UI shows of automatic update.
    /// </summary>
    [DataContract(Name = "updateState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateState
    {
        [DataMember(Name = "currentVersion")]
        public Version CurrentVersion { get; set; }

        /// <summary>
        /// Null when unset; nothing here derives it from CurrentVersion or ties it to HasUpdates.
        /// </summary>
        [DataMember(Name = "availableVersion")]
        public Version AvailableVersion { get; set; }

        [DataMember(Name = "lastCheck")]
        public DateTime LastCheck { get; set; }

        [DataMember(Name = "hasUpdates")]
        public bool HasUpdates { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// Null unless set; nothing in this class links it to HasUpdates or the versions.
        /// </summary>
        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "supportCurrentLocation")]
        public bool SupportCurrentLocation { get; set; }

        [DataMember(Name = "hasReplicationOntoOlderCores")]
        public bool HasReplicationOntoOlderCores { get; set; }
    }
}
