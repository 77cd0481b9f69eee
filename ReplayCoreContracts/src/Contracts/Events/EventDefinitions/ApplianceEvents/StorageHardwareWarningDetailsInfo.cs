/*
 * Appliance details under their own data contract name, carried by storage hardware warning
 * events.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class StorageHardwareWarningDetailsInfo : ApplianceDetailsInfo
    {
    }
}
