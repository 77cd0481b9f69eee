/*
 * Serializable snapshot of one disk as the storage management API reports it, with the summaries
 * of its partitions nested inside; each partition summary can in turn carry the summary of its
 * volume.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    [DataContract(Name = "msftDiskSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MsftDiskSummary
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "isSystem")]
        public bool IsSystem { get; set; }

        [DataMember(Name = "uniqueId")]
        public string UniqueId { get; set; }

        [DataMember(Name = "serialNumber")]
        public string SerialNumber { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        /// <summary>
        /// Null unless set; nothing keeps it in step with the DiskNumber of the partitions it
        /// holds.
        /// </summary>
        [DataMember(Name = "partitionSummaries")]
        public List<MsftPartitionSummary> PartitionSummaries { get; set; }
    }
}
