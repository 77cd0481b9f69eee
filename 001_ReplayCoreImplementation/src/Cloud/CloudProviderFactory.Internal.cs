using System;
using System.Globalization;
using System.Threading;

using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;

namespace Replay.Core.Implementation.Cloud
{
    /// <summary>
    /// The half of the factory that turns an account into a provider of its cloud.
    /// </summary>
    public partial class CloudProviderFactory
    {
        /// <summary>
        /// Builds the provider for the account's cloud, bound to one container (null for account-wide
        /// operations). A mounted provider serves a backup repository that stays open, a Glacier one
        /// works on archives instead of objects; the request timeout and the token bound every call.
        /// </summary>
        private static ICloudProvider CreateInternal(
            CloudAccount cloudAccount,
            string containerName,
            bool isMounted,
            bool isGlacier = false,
            bool useRequestTimeout = false,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (cloudAccount == null)
            {
                throw new ArgumentNullException(nameof(cloudAccount));
            }

            if (cloudAccount.Credentials == null)
            {
                throw new InvalidOperationException(CoreCloudLocalization.CloudCredentialsAreNotSpecified);
            }

            switch (cloudAccount.CloudType)
            {
                case CloudType.Azure:
                case CloudType.AzureCloud:
                    return new AzureCloudProvider(
                        (WindowsAzureCredentials)cloudAccount.Credentials,
                        containerName,
                        isMounted,
                        useRequestTimeout,
                        cancellationToken);

                case CloudType.AmazonCloud:
                case CloudType.AmazonGlacier:
                    if (isGlacier || cloudAccount.CloudType == CloudType.AmazonGlacier)
                    {
                        return new AmazonGlacierCloudProvider(
                            (AmazonCredentials)cloudAccount.Credentials,
                            containerName,
                            useRequestTimeout,
                            cancellationToken);
                    }

                    return new AmazonCloudProvider(
                        (AmazonCredentials)cloudAccount.Credentials,
                        containerName,
                        isMounted,
                        useRequestTimeout,
                        cancellationToken);

                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                        "Cloud accounts of type '{0}' have no storage provider.", cloudAccount.CloudType));
            }
        }
    }
}
