/*
 * Base of the remount warnings, with their shared message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// The KnownType lines let a warning declared as this base arrive as its subclass; a new
    /// subclass needs its own line here.
    /// </summary>
    [DataContract(Name = "remountDatabaseWarning", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(RemountSqlDatabaseWarning))]
    [KnownType(typeof(RemountOracleDatabaseWarning))]
    [KnownType(typeof(RemountExchangeDatabaseWarning))]
    public class RemountDatabaseWarning
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
