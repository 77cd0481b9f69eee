using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Export
{
    /// <summary>
    /// Names the proxy process that runs the virtual disk library for a job: the job's (or agent's) id and its kind.
    /// </summary>
    [DataContract(Name = "vmProxyProcessDescription", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VMProxyProcessDescription
    {
        public VMProxyProcessDescription()
        {
        }

        public VMProxyProcessDescription(Guid id, ProcessJobType jobType)
        {
            Id = id;
            JobType = jobType;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ProcessJobType JobType { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", JobType, Id);
        }
    }
}
