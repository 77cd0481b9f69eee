/*
 * Wraps an EC2 client bound to one region and one set of account keys, and lists where an instance
 * in an availability zone could be placed. DescribeSecurityGroups makes two calls: it fetches the
 * subnets filtered by zone, then the security groups filtered by those subnets' VPCs. It pairs the
 * two lists in memory. Dispose releases the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// The EC2 service of one region, reached with the keys of an Amazon cloud account.
    /// </summary>
    public class EC2Server : IEC2Server
    {
        private readonly IAmazonEC2 _client;

        public EC2Server(EC2BasicLocation location, AmazonCredentials credentials)
        {
            // A missing location or missing credentials throw before any client is made.
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            _client = new AmazonEC2Client(
                new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey),
                RegionEndpoint.GetBySystemName(ToSystemName(location.Region)));
        }

        /// <summary>
        /// Each subnet of the availability zone together with each security group of the subnet's VPC: the
        /// places an instance in the zone can be started in.
        /// </summary>
        public IEnumerable<Ec2VpcInfo> DescribeSecurityGroups(string zone)
        {
            var subnets = _client.DescribeSubnets(new DescribeSubnetsRequest
            {
                Filters = new List<Filter> { new Filter("availability-zone", new List<string> { zone }) }
            }).Subnets ?? new List<Subnet>();

            var vpcIds = subnets.Select(subnet => subnet.VpcId).Distinct().ToList();
            // A zone without subnets leaves nothing to pair, so the second call is skipped.
            if (vpcIds.Count == 0)
            {
                return Enumerable.Empty<Ec2VpcInfo>();
            }

            // One call covers every VPC, because the filter matches any of the listed ids.
            var securityGroups = _client.DescribeSecurityGroups(new DescribeSecurityGroupsRequest
            {
                Filters = new List<Filter> { new Filter("vpc-id", vpcIds) }
            }).SecurityGroups ?? new List<SecurityGroup>();

            // Every subnet is paired with every group of its own VPC: two subnets in one VPC with
            // three groups give six entries. The list is built here rather than on enumeration.
            return (from subnet in subnets
                    from securityGroup in securityGroups
                    where securityGroup.VpcId == subnet.VpcId
                    select new Ec2VpcInfo
                    {
                        VpcId = subnet.VpcId,
                        SubnetId = subnet.SubnetId,
                        SecurityGroupId = securityGroup.GroupId,
                        SecurityGroupName = securityGroup.GroupName,
                        Zone = subnet.AvailabilityZone
                    }).ToList();
        }

        public void Dispose()
        {
            // Disposes the client made in the constructor.
            _client.Dispose();
        }

        /// <summary>
        /// UsEast1 -> us-east-1, ApNortheast2 -> ap-northeast-2.
        /// </summary>
        internal static string ToSystemName(EC2Region region)
        {
            // A hyphen goes wherever a lowercase letter meets an uppercase letter or a digit, so
            // UsEast1 becomes Us-East-1 before it is lowercased.
            return Regex.Replace(region.ToString(), "(?<=[a-z])(?=[A-Z0-9])", "-").ToLowerInvariant();
        }
    }
}
