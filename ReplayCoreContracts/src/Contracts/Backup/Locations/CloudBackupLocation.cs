/*
 * An archive location set by cloud account, container and folder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    /// <summary>
    /// An archive in a container of a cloud account.
    /// </summary>
    [DataContract(Name = "cloudBackupLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudBackupLocation : BackupLocation
    {
        [DataMember(Name = "accountId")]
        public Guid AccountId { get; set; }

        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        /// <summary>
        /// Two cloud locations are equal only when all three parts match, ignoring case. For
        /// example, account g with container "Arch" and path "p1" gives "g/Arch/p1", which equals
        /// g, "arch", "P1".
        /// </summary>
        protected override string Identity => AccountId + "/" + ContainerName + "/" + Path;
    }
}
