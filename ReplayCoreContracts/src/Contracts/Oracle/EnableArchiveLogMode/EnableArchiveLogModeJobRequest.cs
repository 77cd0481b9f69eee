/*
 * Defines the request for the parent archive-log-mode job. It adds nothing to BackgroundJobRequest
 * beyond its own contract name and namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.EnableArchiveLogMode
{
    [DataContract(Name = "enableArchiveLogModeJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class EnableArchiveLogModeJobRequest : BackgroundJobRequest
    {
    }
}
