/*
 * Content parameters for the Rasr volume type: flags for bootability, loader inclusion,
 * provisioning-configuration update, partition creation and use on a USB key, plus a partition
 * label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters
{
    [DataContract(Name = "rasrContentParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RasrContentParameters : VirtualDiskContentParameters
    {
        [DataMember(Name = "makeBootable")]
        public bool MakeBootable { get; set; }

        [DataMember(Name = "includeLoaderInSystemConfiguration")]
        public bool IncludeLoaderInSystemConfiguration { get; set; }

        [DataMember(Name = "updateProvisioningConfiguration")]
        public bool UpdateProvisioningConfiguration { get; set; }

        [DataMember(Name = "createPartition")]
        public bool CreatePartition { get; set; }

        /// <summary>
        /// Like the other bools, this reads false when the serialized data omits it, since the
        /// serializer leaves missing members at their defaults.
        /// </summary>
        [DataMember(Name = "isRasrUsbKey")]
        public bool IsRasrUsbKey { get; set; }

        [DataMember(Name = "partitionLabel")]
        public string PartitionLabel { get; set; }

        /// <summary>
        /// Not a data member; it comes from the type, so every instance reports Rasr whatever its
        /// flags are.
        /// </summary>
        public override ApplianceVolumeTypes ApplianceVolumeType
        {
            get { return ApplianceVolumeTypes.Rasr; }
        }
    }
}
