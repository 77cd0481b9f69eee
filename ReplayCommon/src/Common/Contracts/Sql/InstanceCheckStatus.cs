/*
 * Reports the check of one SQL Server instance: the same state and failure members as
 * DatabaseCheckStatus, plus the statuses of its databases. AttachabilityCheckStatus keeps these in
 * its Instances list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [DataContract(Name = "instanceCheckStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceCheckStatus
    {
        public InstanceCheckStatus()
        {
            // Databases starts empty; after deserialization it is null if the message left it out.
            Databases = new List<DatabaseCheckStatus>();
        }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "state")]
        public AttachabilityCheckState State { get; set; }

        [DataMember(Name = "isCheckFailed")]
        public bool IsCheckFailed { get; set; }

        [DataMember(Name = "failureReason")]
        public string FailureReason { get; set; }

        [DataMember(Name = "failureException")]
        public WCFClientBase.ServerError FailureException { get; set; }

        [DataMember(Name = "databases")]
        public List<DatabaseCheckStatus> Databases { get; set; }
    }
}
