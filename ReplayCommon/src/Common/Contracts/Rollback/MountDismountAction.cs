/*
 * Records what happened to one database, service or shadow copy around a restore, mostly as a
 * Completed and Failed pair per step. Members have implicit numbers from None at 0 up to 41 and
 * travel by name under the data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// What the agent did to one database, service or shadow copy while dismounting or mounting
    /// around a restore.
    /// </summary>
    [DataContract(Name = "mountDismountAction", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MountDismountAction
    {
        /// <summary>
        /// None is 0, the value a MountDismountResult holds when no action was set.
        /// </summary>
        [EnumMember] None,
        [EnumMember] ExchangeMailStoreDismountCompleted,
        [EnumMember] ExchangeMailStoreDismountFailed,
        /// <summary>
        /// A third outcome beside Completed and Failed: the store was already dismounted before the
        /// step.
        /// </summary>
        [EnumMember] ExchangeMailStoreAlreadyDismounted,
        [EnumMember] ExchangeMailStoreMountCompleted,
        [EnumMember] ExchangeMailStoreMountFailed,
        /// <summary>
        /// The Back members are their own steps with their own pair of outcomes, separate from the
        /// plain Mount, Start or Attach members.
        /// </summary>
        [EnumMember] ExchangeMailStoreMountBackCompleted,
        [EnumMember] ExchangeMailStoreMountBackFailed,
        /// <summary>
        /// Renaming any member changes the name it is sent under, so both ends must agree on the
        /// new name.
        /// </summary>
        [EnumMember] SqlServerServiceStopCompleted,
        [EnumMember] SqlServerServiceStopFailed,
        [EnumMember] SqlServerServiceStartCompleted,
        [EnumMember] SqlServerServiceStartFailed,
        [EnumMember] SqlServerServiceStartBackCompleted,
        [EnumMember] SqlServerServiceStartBackFailed,
        [EnumMember] SqlDatabaseDetachCompleted,
        [EnumMember] SqlDatabaseDetachFailed,
        [EnumMember] SqlDatabaseAttachCompleted,
        [EnumMember] SqlDatabaseAttachFailed,
        [EnumMember] SqlDatabaseTakeOfflineCompleted,
        [EnumMember] SqlDatabaseTakeOfflineFailed,
        [EnumMember] SqlDatabaseAttachBackCompleted,
        [EnumMember] SqlDatabaseAttachBackFailed,
        [EnumMember] SqlDatabaseTakeOfflineBackCompleted,
        [EnumMember] SqlDatabaseTakeOfflineBackFailed,
        [EnumMember] OracleDatabaseStopCompleted,
        [EnumMember] OracleDatabaseStopFailed,
        [EnumMember] OracleDatabaseStartCompleted,
        [EnumMember] OracleDatabaseStartFailed,
        [EnumMember] OracleServiceStopCompleted,
        [EnumMember] OracleServiceStopFailed,
        [EnumMember] OracleServiceStartCompleted,
        [EnumMember] OracleServiceStartFailed,
        [EnumMember] DismountAgainstReadOnlyVolumeShadowCopy,
        /// <summary>
        /// Each Phase2 member directly follows its first-phase name and is one number higher, such
        /// as 32 and 33 here.
        /// </summary>
        [EnumMember] DismountAgainstReadOnlyVolumeShadowCopyPhase2,
        [EnumMember] AttachedMyVolShadowOnReadWrite,
        [EnumMember] AttachedMyVolShadowOnReadWritePhase2,
        [EnumMember] DismountAgainstExplicitVolumeShadowCopyDevice,
        [EnumMember] DismountAgainstExplicitVolumeShadowCopyDevicePhase2,
        [EnumMember] DismountPriorSnapshot,
        [EnumMember] DismountPriorSnapshotPhase2,
        [EnumMember] DismountAgainstDifferencingShadowOnReadOnlyShadow,
        [EnumMember] StateAnalysisPriorClearOldPointers
    }
}
