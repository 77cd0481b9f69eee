/*
 * Carries one background job description as a serializable request message; BackgroundJobInfo is
 * its only member and stays null until a caller sets it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteSyncReplicationJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteSyncReplicationJobRequest
    {
        [DataMember(Name = "backgroundJobInfo")]
        public BackgroundJobInfo BackgroundJobInfo { get; set; }
    }
}
