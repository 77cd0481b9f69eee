/*
 * Serializable details for a failed service configuration restore, naming the service and wrapping
 * the exception, when one is given, as the base ErrorDetails.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    /// <summary>
    /// The service whose configuration could not be restored, with the error.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class CoreServiceConfigurationRestoreFailedEventDetailsInfo : EventDetailsInfo
    {
        public CoreServiceConfigurationRestoreFailedEventDetailsInfo()
        {
        }

        public CoreServiceConfigurationRestoreFailedEventDetailsInfo(string serviceName, Exception exception)
        {
            ServiceName = serviceName;
            // With a null exception, ErrorDetails stays unset and only ServiceName is recorded.
            if (exception != null)
            {
                ErrorDetails = new WCFClientBase.ServerError(exception);
            }
        }

        [DataMember]
        public string ServiceName { get; set; }
    }
}
