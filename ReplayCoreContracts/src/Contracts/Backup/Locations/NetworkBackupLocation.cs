/*
 * A location reached with a user name and password. These two are not part of Identity, so
 * locations that differ only in their credentials compare equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    [DataContract(Name = "networkBackupLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetworkBackupLocation : BackupLocation
    {
        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
