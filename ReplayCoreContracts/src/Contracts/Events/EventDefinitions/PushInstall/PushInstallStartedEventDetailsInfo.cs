/*
 * Builds the details of a started push install: the host names of the target machines joined into
 * one text, and the job id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Core.Contracts.PushInstall;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    /// <summary>
    /// Details of a started push install: the machines it installs on, one comma-separated text.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class PushInstallStartedEventDetailsInfo : EventDetailsInfo
    {
        public PushInstallStartedEventDetailsInfo()
        {
        }

        public PushInstallStartedEventDetailsInfo(IEnumerable<PushInstallMachine> machines, Guid jobId)
        {
            // A null machine list gives an empty text rather than null; hosts a and b give "a, b",
            // in the order the sequence yields them.
            HostNames = machines == null ? string.Empty : string.Join(", ", machines.Select(machine => machine.HostName));
            JobId = jobId;
        }

        [DataMember]
        public string HostNames { get; set; }
    }
}
