/*
 * Declares a method that returns a ValidatorBase for a single AmazonCredentials value from the
 * cloud credentials contracts.
 */
using Replay.Common.Contracts;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.EC2
{
    public interface IEC2ValidationFactory
    {
        ValidatorBase GetCredentialsValidator(AmazonCredentials credential);
    }
}
