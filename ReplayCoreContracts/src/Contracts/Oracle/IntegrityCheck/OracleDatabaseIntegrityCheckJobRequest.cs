/*
 * Child job request for checking one database of a recovery point. It names the instance, the
 * database and the mounted volume image, lists the data files with their paths on that image, and
 * gives the Oracle home path there. Like the other job requests, it serializes in the
 * background-jobs namespace, not the management API namespace used by the result types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleDatabaseIntegrityCheckJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class OracleDatabaseIntegrityCheckJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "databaseId")]
        public string DatabaseId { get; set; }

        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId { get; set; }

        [DataMember(Name = "dataFiles")]
        public OracleDataFileToCheckCollection DataFiles { get; set; }

        [DataMember(Name = "oracleHomePathOnMountedVolume")]
        public string OracleHomePathOnMountedVolume { get; set; }
    }
}
