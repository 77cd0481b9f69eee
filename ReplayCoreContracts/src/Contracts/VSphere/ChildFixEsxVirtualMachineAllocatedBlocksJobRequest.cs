using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Fixes the allocated-blocks map of one ESXi virtual machine (the request's agent).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class ChildFixEsxVirtualMachineAllocatedBlocksJobRequest : ChildBackgroundJobRequest
    {

    }
}
