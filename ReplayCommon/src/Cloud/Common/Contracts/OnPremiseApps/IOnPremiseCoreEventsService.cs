using System;
using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.OnPremiseApps
{
    /// <summary>
    /// Receives the events of an on-premise Core.
    /// </summary>
    [ServiceContract]
    public interface IOnPremiseCoreEventsService : ICloudService
    {
        /// <summary>
        /// The events come serialized as data contract XML.
        /// </summary>
        [OperationContract]
        void SendCoreEvents(Guid coreId, string serializedEvents);
    }
}
