/*
 * Copies the identity of a mailbox-restore database into serializable fields at construction, so
 * the details hold only those values and no reference to the MrDatabase object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.MailboxRestore;

namespace Replay.Core.Contracts.Events.EventDefinitions.MailboxRestore
{
    /// <summary>
    /// The Exchange database that a mailbox restore event is about: its id, name and file.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class DatabaseEventDetailsInfo : EventDetailsInfo
    {
        /// <summary>
        /// The parameterless constructor leaves the id empty and both strings null.
        /// </summary>
        public DatabaseEventDetailsInfo()
        {
        }

        public DatabaseEventDetailsInfo(MrDatabase database)
        {
            // A null database throws ArgumentNullException before any of its properties is read.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            DatabaseId = database.Id;
            DatabaseDisplayName = database.DisplayName;
            // The path is taken from OriginalDatabaseFilePath, not from any other path of the
            // database.
            DatabaseFilePath = database.OriginalDatabaseFilePath;
        }

        [DataMember]
        public Guid DatabaseId { get; set; }

        [DataMember]
        public string DatabaseDisplayName { get; set; }

        [DataMember]
        public string DatabaseFilePath { get; set; }
    }
}
