/*
 * A child background job request that adds only a session name to what ChildBackgroundJobRequest
 * already carries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "backupArchiveJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupArchiveJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "sessionName")]
        public string SessionName { get; set; }
    }
}
