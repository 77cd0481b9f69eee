/*
 * The answer to a lookup of one volume image, together with the recovery point it belongs to, so a
 * caller gets both from a single call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cloud.DRaaS.Common.Contracts.Transfer;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    [Serializable]
    [DataContract(Name = "recoveryPointVolumeImagePair", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointVolumeImagePair
    {
        [DataMember(Name = "recoveryPoint")]
        public RecoveryPointDto RecoveryPoint { get; set; }

        [DataMember(Name = "volumeImage")]
        public VolumeImageDto VolumeImage { get; set; }
    }
}
