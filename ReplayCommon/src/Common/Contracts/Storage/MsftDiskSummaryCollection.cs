/*
 * Serializes a list of disk summaries as one named collection element, so all disks of a machine
 * travel as a single contract value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    [CollectionDataContract(Name = "msftDiskSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MsftDiskSummaryCollection : List<MsftDiskSummary>
    {
        public MsftDiskSummaryCollection()
        {
        }

        public MsftDiskSummaryCollection(IEnumerable<MsftDiskSummary> items)
            : base(items)
        {
        }
    }
}
