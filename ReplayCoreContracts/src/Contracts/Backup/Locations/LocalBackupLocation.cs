/*
 * Adds nothing to BackupLocation, so two of them are equal when their Paths match, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    [DataContract(Name = "localBackupLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LocalBackupLocation : BackupLocation
    {
    }
}
