using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage.Quota;

namespace Replay.Common.Contracts.Utilities.DiskQuota
{
    public interface IDiskQuotaControlFactory
    {
        /// <summary>
        /// The quota control of the volume mounted at volumePath.
        /// </summary>
        IDiskQuotaControl Create(string volumePath);
    }
}
