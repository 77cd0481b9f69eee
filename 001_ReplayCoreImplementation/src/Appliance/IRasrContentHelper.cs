using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Bmr;

namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// The recovery (RASR/BMR) content of an appliance: the recovery partition, the files to copy
    /// from it and the system partition, their size, and what is missing.
    /// </summary>
    public interface IRasrContentHelper
    {
        IMsftPartition FindRecoveryPartition();

        void PerformPartitionActionWithMountPoint(IMsftPartition partition, Action<string> actionWithPartition);

        IDictionary<string, string> CalculateContentToCopy(string targetMountPoint, string recoveryMountPoint);

        ulong CalculateSizeToCopy(IEnumerable<string> filesToCopy);

        IEnumerable<BmrContent> GetAbsentBmrContent();
    }
}
