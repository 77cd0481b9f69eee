/*
 * A list of USB targets that serializes as a usbTargets element holding one usbTarget element per
 * disk.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    [CollectionDataContract(Name = "usbTargets", ItemName = "usbTarget", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UsbTargetCollection : List<UsbTarget>
    {
    }
}
