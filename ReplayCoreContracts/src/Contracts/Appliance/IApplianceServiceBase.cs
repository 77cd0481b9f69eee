/*
 * Declares the appliance's storage operations: creating and expanding repositories, validating a
 * storage provisioning job request, creating the Windows Backup volume and three size queries. The
 * size methods return ulong, and both estimates take the same
 * EstimateRepositoryCapacityRequestBase. The other operations return nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Appliance.Jobs;

namespace Replay.Core.Contracts.Appliance
{
    public interface IApplianceServiceBase
    {
        void CreateApplianceRepository(CreateApplianceRepositoryRequest request);

        void ExpandApplianceRepository(ExpandApplianceRepositoryRequest request);

        void ValidateStorageProvisioningJobRequest(StorageProvisioningJobRequest request);

        void CreateWindowsBackupApplianceVolume();

        ulong GetUnusedRepositoryLicensedSpace();

        ulong GetEstimatedRepositoryCapacity(EstimateRepositoryCapacityRequestBase request);

        ulong GetEstimatedRepositoryExpandSize(EstimateRepositoryCapacityRequestBase request);
    }
}
