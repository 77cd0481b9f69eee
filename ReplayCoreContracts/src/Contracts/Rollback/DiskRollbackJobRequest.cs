/*
 * Child rollback request that names a target disk; Target, SourceName and UsedCapacity come from
 * ChildRollbackJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "diskRollbackJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskRollbackJobRequest : ChildRollbackJobRequest
    {
        [DataMember(Name = "diskName")]
        public DiskName DiskName { get; set; }
    }
}
