/*
 * A plain serializable record of one Phantom O3E repository. RepositoryConfigurations keeps a
 * collection of these beside the DVM and older O3E configurations, as handed to
 * IRepositoryService.RestoreConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// An O3E repository as saved in a backup of the Core's configuration.
    /// </summary>
    [DataContract]
    public class O3ERepositoryBackupConfiguration
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Links the repository to its server by id only; none of the server's settings are stored
        /// in this record.
        /// </summary>
        [DataMember]
        public Guid ServerId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public O3ERepositoryPath PathOnServer { get; set; }

        [DataMember]
        public O3ELowLevelConfiguration LowLevelConfiguration { get; set; }

        /// <summary>
        /// No default is set, so it is 0 unless the saved data supplies it.
        /// </summary>
        [DataMember]
        public int MaxConcurrentOperations { get; set; }
    }
}
