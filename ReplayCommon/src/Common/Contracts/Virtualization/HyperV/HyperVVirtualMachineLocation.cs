using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// An export to a Hyper-V host (or cluster): the host, its account, the folder for the virtual
    /// disks and the Hyper-V settings of the machine.
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineLocation : VirtualMachineLocation, IHyperVVirtualMachineLocation
    {
        public HyperVVirtualMachineLocation()
        {
            ExtendedParameters = new HyperVExtendedParameters();
        }

        [DataMember(Name = "hyperVServerAddress")]
        public string HyperVServerAddress { get; set; }

        [DataMember(Name = "port")]
        public uint Port { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "virtualDisksLocation")]
        public string VirtualDisksLocation { get; set; }

        [DataMember(Name = "isVirtualStandBy")]
        public bool IsVirtualStandBy { get; set; }

        [DataMember(Name = "extendedParameters")]
        public HyperVExtendedParameters ExtendedParameters { get; set; }

        /// <summary>The folder of the machine's files on the host: the disks folder with the machine's name.</summary>
        public string FullTargetPath
        {
            get { return string.IsNullOrEmpty(Name) ? VirtualDisksLocation : global::System.IO.Path.Combine(VirtualDisksLocation ?? string.Empty, Name); }
        }

        /// <summary>Two locations are the same target when they are the same place (host and folder, ignoring case), whatever machine goes there.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as HyperVVirtualMachineLocation;
            return other != null && other.GetType() == GetType() &&
                   string.Equals(HyperVServerAddress, other.HyperVServerAddress, global::System.StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(VirtualDisksLocation, other.VirtualDisksLocation, global::System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ((HyperVServerAddress ?? string.Empty).ToUpperInvariant() + "|" + (VirtualDisksLocation ?? string.Empty).ToUpperInvariant()).GetHashCode();
        }

        public override string DisplayExportTypeName
        {
            get { return "Hyper-V"; }
        }

        public override string ToString()
        {
            return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, @"\{0}\{1}", HyperVServerAddress, VirtualDisksLocation);
        }
    }
}
