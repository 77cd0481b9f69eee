/*
 * Parent Oracle remount job request. It carries only what BackgroundJobRequest already holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.Remount
{
    [DataContract(Name = "oracleRemountJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class OracleRemountJobRequest : BackgroundJobRequest
    {
    }
}
