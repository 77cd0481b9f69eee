using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to Amazon EC2: the cloud account, and the region and availability zone of the machine.
    /// </summary>
    [DataContract(Name = "ec2VirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EC2VirtualMachineLocation : VirtualMachineLocation, IEC2VirtualMachineLocation
    {
        [DataMember(Name = "cloudAccountId")]
        public string CloudAccountId { get; set; }

        [DataMember(Name = "location")]
        public EC2BasicLocation Location { get; set; }

        public override string DisplayExportTypeName
        {
            get { return "Amazon EC2"; }
        }
    }
}
