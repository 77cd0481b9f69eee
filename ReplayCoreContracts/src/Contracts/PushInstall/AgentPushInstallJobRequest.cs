/*
 * Child job request for one target machine of a push install. The machine itself carries the
 * deploy action flags and the protection settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;

namespace Replay.Core.Contracts.PushInstall
{
    [DataContract(Name = "agentPushInstallJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentPushInstallJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "targetMachine")]
        public PushInstallMachine TargetMachine { get; set; }
    }
}
