/*
 * A request to open one Exchange database, typed as a background job request. It carries a display
 * name, the paths of the database file, logs and system files each with its volume, the Exchange
 * version, the recovery point as text, and whether the opened event is hidden. OpenDatabase and
 * GetExchangeVersion both take it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "openExchangeDatabaseRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OpenExchangeDatabaseRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The id of the database to open, a Guid in text form (the mailbox restore host keys its databases by it).
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "databaseFilePath")]
        public string DatabaseFilePath { get; set; }

        /// <summary>
        /// The three volume fields match the volume fields of MrDatabase, which keeps the same path
        /// and volume pairs once the database is open.
        /// </summary>
        [DataMember(Name = "databaseFileVolume")]
        public VolumeName DatabaseFileVolume { get; set; }

        [DataMember(Name = "logsPath")]
        public string LogsPath { get; set; }

        [DataMember(Name = "logsVolume")]
        public VolumeName LogsVolume { get; set; }

        [DataMember(Name = "systemPath")]
        public string SystemPath { get; set; }

        [DataMember(Name = "systemVolume")]
        public VolumeName SystemVolume { get; set; }

        [DataMember(Name = "exchangeVersion")]
        public ExchangeServerVersion ExchangeVersion { get; set; }

        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        [DataMember(Name = "hideDatabaseOpenedEvent")]
        public bool HideDatabaseOpenedEvent { get; set; }
    }
}
