/*
 * Serializable data contract carrying a VPC, one of its subnets, a security group by both id and
 * name, and a zone, all as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Contracts.Virtualization.EC2
{
    [Serializable]
    [DataContract(Name = "ec2VpcInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Ec2VpcInfo
    {
        [DataMember(Name = "vpcId")]
        public string VpcId { get; set; }

        [DataMember(Name = "subnetId")]
        public string SubnetId { get; set; }

        /// <summary>
        /// The group is carried by id and by name separately, and this type does not keep the two
        /// in agreement.
        /// </summary>
        [DataMember(Name = "securityGroupId")]
        public string SecurityGroupId { get; set; }

        [DataMember(Name = "securityGroupName")]
        public string SecurityGroupName { get; set; }

        [DataMember(Name = "zone")]
        public string Zone { get; set; }
    }
}
