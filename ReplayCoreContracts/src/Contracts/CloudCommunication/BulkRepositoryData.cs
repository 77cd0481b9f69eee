/*
 * A summary of one repository for BulkCoreData: the repository info, its protected bytes and its
 * number of recovery points.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.CloudCommunication
{
    [Serializable]
    [DataContract(Name = "bulkRepositoryData", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BulkRepositoryData
    {
        [DataMember(Name = "repositoryInfo")]
        public RepositoryInfo RepositoryInfo { get; set; }

        /// <summary>
        /// A signed long, unlike the ulong ProtectedDataBytes of BulkAgentData, so a value above
        /// long.MaxValue cannot be held here.
        /// </summary>
        [DataMember(Name = "protectedDataBytes")]
        public long ProtectedDataBytes { get; set; }

        [DataMember(Name = "recoveryPointsCount")]
        public int RecoveryPointsCount { get; set; }
    }
}
