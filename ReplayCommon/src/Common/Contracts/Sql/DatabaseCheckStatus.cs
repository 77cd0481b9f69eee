/*
 * Reports the attachability check of one database; InstanceCheckStatus holds a list of these. The
 * failure is told twice, as text in FailureReason and as a ServerError in FailureException.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [DataContract(Name = "databaseCheckStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DatabaseCheckStatus
    {
        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }

        [DataMember(Name = "state")]
        public AttachabilityCheckState State { get; set; }

        /// <summary>
        /// IsCheckFailed, IsDatabaseFileMissed and IsDatabaseAttachabilitySkipped are independent;
        /// the contract ties no reason text to any of them.
        /// </summary>
        [DataMember(Name = "isCheckFailed")]
        public bool IsCheckFailed { get; set; }

        [DataMember(Name = "failureReason")]
        public string FailureReason { get; set; }

        [DataMember(Name = "failureException")]
        public WCFClientBase.ServerError FailureException { get; set; }

        [DataMember(Name = "isDatabaseFileMissed")]
        public bool IsDatabaseFileMissed { get; set; }

        [DataMember(Name = "isDatabaseAttachabilitySkipped")]
        public bool IsDatabaseAttachabilitySkipped { get; set; }

        [DataMember(Name = "skipReason")]
        public string SkipReason { get; set; }
    }
}
