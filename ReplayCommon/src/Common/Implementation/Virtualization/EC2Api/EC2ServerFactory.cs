/*
 * Creates an EC2Server for a location and account keys; each call builds a new client that the
 * caller disposes.
 */
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public class EC2ServerFactory : IEC2ServerFactory
    {
        public IEC2Server Create(EC2BasicLocation location, AmazonCredentials credentials)
        {
            return new EC2Server(location, credentials);
        }
    }
}
