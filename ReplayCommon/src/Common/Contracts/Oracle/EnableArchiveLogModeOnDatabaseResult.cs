using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// What the agent answers to switching an Oracle database to ARCHIVELOG mode: the phase it
    /// reached and, when it failed, the exception that stopped it.
    /// </summary>
    [DataContract(Name = "enableArchiveLogModeOnDatabaseResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EnableArchiveLogModeOnDatabaseResult
    {
        [DataMember(Name = "state")]
        public EnableArchiveLogModeState State { get; set; }

        /// <summary>
        /// Null when the switch succeeded.
        /// </summary>
        [DataMember(Name = "exceptionDetails")]
        public Exception ExceptionDetails { get; set; }
    }
}
