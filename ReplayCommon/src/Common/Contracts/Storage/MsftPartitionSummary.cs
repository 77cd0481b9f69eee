/*
 * One partition of a disk for the storage management API: which disk and partition number it is,
 * its size, GPT type, access paths and the summary of any volume on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    [DataContract(Name = "msftPartitionSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MsftPartitionSummary
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "partitionNumber")]
        public uint PartitionNumber { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "gptType")]
        public string GptType { get; set; }

        [DataMember(Name = "accessPaths")]
        public List<string> AccessPaths { get; set; }

        /// <summary>
        /// Null when unset; a partition deserialized without this member keeps null.
        /// </summary>
        [DataMember(Name = "volumeSummary")]
        public MsftVolumeSummary VolumeSummary { get; set; }
    }
}
