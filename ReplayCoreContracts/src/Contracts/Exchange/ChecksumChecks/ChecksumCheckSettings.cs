using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    /// <summary>
    /// The nightly Exchange checksum check: whether it runs, for the Core as a whole or for one machine.
    /// </summary>
    [DataContract(Name = "checksumCheckSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ChecksumCheckSettings : NightlySettings
    {
    }
}
