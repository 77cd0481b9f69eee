/*
 * Content parameters with no settings; this content differs from the others only by its type,
 * which maps to the VirtualStandby volume type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters
{
    [DataContract(Name = "virtualStandbyContentParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyContentParameters : VirtualDiskContentParameters
    {
        /// <summary>
        /// Not serialized; the KnownType entry on the base class lets the concrete type survive a
        /// round trip.
        /// </summary>
        public override ApplianceVolumeTypes ApplianceVolumeType
        {
            get { return ApplianceVolumeTypes.VirtualStandby; }
        }
    }
}
