using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.LogTruncation
{
    /// <summary>
    /// The settings of the nightly SQL or Exchange log truncation of an agent: whether it runs.
    /// </summary>
    [DataContract(Name = "logTruncationSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogTruncationSettings : NightlySettings
    {
    }
}
