using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.EC2
{
    /// <summary>
    /// Checks that the keys of an Amazon account open its EC2 service: the availability zones of the account's region
    /// (us-east-1 when none is set) are asked for; Amazon's refusal tells what is wrong.
    /// </summary>
    public class EC2CredentialsValidator : ValidatorBase
    {
        private const string DefaultRegion = "us-east-1";

        private readonly AmazonCredentials _credentials;

        public EC2CredentialsValidator(AmazonCredentials credentials)
        {
            _credentials = credentials;
        }

        public override void Validate()
        {
            var region = RegionEndpoint.GetBySystemName(string.IsNullOrEmpty(_credentials.Region) ? DefaultRegion : _credentials.Region);
            try
            {
                using (var client = new AmazonEC2Client(new BasicAWSCredentials(_credentials.AccessKey, _credentials.SecretKey), region))
                {
                    client.DescribeAvailabilityZones(new DescribeAvailabilityZonesRequest());
                }
            }
            catch (AmazonServiceException ex)
            {
                throw new ExportException(ex.Message, ex);
            }

            base.Validate();
        }
    }
}
