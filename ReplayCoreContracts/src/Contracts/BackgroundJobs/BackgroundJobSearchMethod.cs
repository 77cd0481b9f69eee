/*
 * Matching modes for a summary search; ByContent and ByRegex are aliases outside the data
 * contract.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum BackgroundJobSearchMethod
    {
        [EnumMember]
        Substring = 0,

        [EnumMember]
        Regex = 1,

        ByContent = Substring,
        ByRegex = Regex
    }
}
