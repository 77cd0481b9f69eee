/*
 * Lists the two states of the job service: starting new jobs, or waiting for running jobs to
 * finish.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum BackgroundJosProcessingState
    {
        [EnumMember]
        Running = 0,

        [EnumMember]
        WaitForJobsFinish = 1
    }
}
