using System;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.OnPremiseApps
{
    /// <summary>
    /// What the vendor cloud tells an on-premise Core about itself.
    /// </summary>
    [ServiceContract]
    public interface IOnPremiseAppsService : ICloudService
    {
        /// <summary>
        /// The address of the disaster recovery service that serves the Core.
        /// </summary>
        [OperationContract]
        string GetDRaaSUrl(Guid coreId);
    }
}
