namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The result of the attachability check of a SQL database in a recovery point.
    /// </summary>
    [DataContract]
    public class SqlCheckResults
    {
        [DataMember(Order = 1)]
        public SqlAttachabilityCheckState AttachabilityState { get; set; }

        /// <summary>
        /// The error of the last failed check; null after a passed check.
        /// </summary>
        [DataMember(Order = 2)]
        public WCFClientBase.ServerError LastError { get; set; }

        public void SetSqlAttachabilityCheckPassedState()
        {
            AttachabilityState = SqlAttachabilityCheckState.Passed;
            LastError = null;
        }

        public void SetSqlAttachabilityCheckFailedState(WCFClientBase.ServerError error)
        {
            AttachabilityState = SqlAttachabilityCheckState.Failed;
            LastError = error;
        }

        /// <summary>
        /// The recovery point could not be mounted, so the databases could not be checked.
        /// </summary>
        public void SetSqlAttachabilityCheckMountFailedState(WCFClientBase.ServerError error)
        {
            AttachabilityState = SqlAttachabilityCheckState.MountFailed;
            LastError = error;
        }
    }
}
