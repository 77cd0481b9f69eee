/*
 * The EC2 operation used here is listing a zone's subnet and security group pairs; disposing
 * releases the client.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public interface IEC2Server : IDisposable
    {
        IEnumerable<Ec2VpcInfo> DescribeSecurityGroups(string zone);
    }
}
