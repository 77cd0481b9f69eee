/*
 * Builds cloud providers bound to a container. The input can be an account id, an account object
 * or a backup location, and a backup location can also yield mounted, retried and Amazon Glacier
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.Amazon.Glacier;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Contracts.Cloud
{
    public interface ICloudProviderFactory
    {
        ICloudProvider Create(Guid accountId, string containerName);

        ICloudProvider Create(CloudBackupLocation backupLocation);

        ICloudProvider Create(CloudAccount cloudAccount, string containerName);

        ICloudProvider CreateMounted(CloudBackupLocation backupLocation);

        /// <summary>
        /// Unlike the plain Create forms, this one takes a cancellation token along with the backup
        /// location.
        /// </summary>
        ICloudProvider CreateRetried(CloudBackupLocation backupLocation, CancellationToken cancellationToken);

        /// <summary>
        /// The only creator that returns the Glacier-specific provider type; it takes an Amazon
        /// backup location, a container flag and a token.
        /// </summary>
        IAmazonGlacierCloudProvider CreateAmazonGlacier(AmazonCloudBackupLocation backupLocation, bool isNeedContainer, CancellationToken token);
    }
}
