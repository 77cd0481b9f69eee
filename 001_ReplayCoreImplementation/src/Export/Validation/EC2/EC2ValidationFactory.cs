/*
 * Hands out a new EC2CredentialsValidator for the given Amazon credentials on each call, keeping
 * no state of its own.
 */
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.EC2
{
    public class EC2ValidationFactory : IEC2ValidationFactory
    {
        public ValidatorBase GetCredentialsValidator(AmazonCredentials credential)
        {
            return new EC2CredentialsValidator(credential);
        }
    }
}
