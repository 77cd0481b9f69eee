/*
 * Captures a recovery point's id, display name and a list of its volume image entries that can be
 * added to, each entry linked back to this object.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.GlobalSync
{
    public class RecoveryPointBasicInfo
    {
        public RecoveryPointBasicInfo(IRecoveryPoint rp)
        {
            Id = rp.Id;
            DisplayName = rp.DisplayName;

            // Passing this gives every image entry a RecoveryPoint reference to the same object;
            // DisplayName stays unset on these entries.
            VolumeImages = rp.VolumeImages.Select(volume => new VolumeImageBasicInfo(volume, this)).ToList();
        }
 
        public string Id { get; set; }
        public string DisplayName { get; set; }

        public IList<VolumeImageBasicInfo> VolumeImages { get; private set; }
    }
}
