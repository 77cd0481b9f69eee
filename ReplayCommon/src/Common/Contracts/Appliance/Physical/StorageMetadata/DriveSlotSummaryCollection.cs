/*
 * A list of drive slot summaries that serializes as a named data contract collection; the second
 * constructor copies the given items in their order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [CollectionDataContract(Name = "driveSlotSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriveSlotSummaryCollection : List<DriveSlotSummary>
    {
        public DriveSlotSummaryCollection()
        {
        }

        public DriveSlotSummaryCollection(IEnumerable<DriveSlotSummary> items)
            : base(items)
        {
        }
    }
}
