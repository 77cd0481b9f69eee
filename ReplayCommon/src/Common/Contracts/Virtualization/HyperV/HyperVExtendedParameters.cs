using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The Hyper-V settings of an export: the host's WMI version, the disk format, the switches to connect.
    /// </summary>
    [DataContract(Name = "hyperVExtendedParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVExtendedParameters
    {
        [DataMember(Name = "hyperVVersion")]
        public HyperVVersion HyperVVersion { get; set; }

        [DataMember(Name = "useVhdx")]
        public bool UseVhdx { get; set; }

        [DataMember(Name = "virtualNetworks")]
        public VirtualNetworksCollection VirtualNetworks { get; set; }

        /// <summary>Whether disposing the connection to a remote host also stops the helper agent started on it.</summary>
        [IgnoreDataMember]
        public bool ShutdownRemoteHyperVAgentOnDispose { get; set; }
    }
}
