using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Removes shared virtual disks from the protection of a Hyper-V cluster (the cluster agent is the one agent id).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RemoveSharedVirtualDisksJobRequest : BackgroundJobRequest
    {
        private HyperVSharedVhdxCollection _sharedVirtualDisks;

        [DataMember]
        public HyperVSharedVhdxCollection SharedVirtualDisks
        {
            get { return _sharedVirtualDisks ?? (_sharedVirtualDisks = new HyperVSharedVhdxCollection()); }
            set { _sharedVirtualDisks = value; }
        }

        /// <summary>
        /// Whether the agent keeps tracking the changes of the disks after they are removed.
        /// </summary>
        [DataMember]
        public bool KeepTrackingChanges { get; set; }
    }
}
