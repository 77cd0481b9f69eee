/*
 * Reports the outcome of one mount or dismount step for one database or mail store, with flags
 * that say which kind of item it concerns and the server error, if any.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "mountDismountResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MountDismountResult
    {
        [DataMember(Name = "mountDismountAction")]
        public MountDismountAction MountDismountAction { get; set; }

        /// <summary>
        /// IsSucceeded is carried apart from the action, even though each action name also says
        /// Completed or Failed.
        /// </summary>
        [DataMember(Name = "isSucceeded")]
        public bool IsSucceeded { get; set; }

        /// <summary>
        /// The kind flags from here to IsUnspecifiedError are separate booleans, so nothing in this
        /// type limits how many are set at once.
        /// </summary>
        [DataMember(Name = "isExchangeResult")]
        public bool IsExchangeResult { get; set; }

        [DataMember(Name = "isSqlDatabaseResult")]
        public bool IsSqlDatabaseResult { get; set; }

        [DataMember(Name = "isSqlServerResult")]
        public bool IsSqlServerResult { get; set; }

        [DataMember(Name = "isOracleDatabaseResult")]
        public bool IsOracleDatabaseResult { get; set; }

        [DataMember(Name = "isUnspecifiedError")]
        public bool IsUnspecifiedError { get; set; }

        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }

        [DataMember(Name = "serverName")]
        public string ServerName { get; set; }

        /// <summary>The distinguished name of the Exchange mail store the result is of.</summary>
        [DataMember(Name = "distinguishedMailStoreName")]
        public string DistinguishedMailStoreName { get; set; }

        [DataMember(Name = "error")]
        public WCFClientBase.ServerError Error { get; set; }
    }
}
