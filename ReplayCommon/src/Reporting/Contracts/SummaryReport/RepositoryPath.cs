/*
 * Carries one storage location of a repository as a reporting data contract: its data path, its
 * metadata path and its size.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// A storage location (extent) of a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class RepositoryPath
    {
        [DataMember]
        public string DataPath { get; set; }

        [DataMember]
        public string MetadataPath { get; set; }

        /// <summary>
        /// Unsigned, so a size is never negative.
        /// </summary>
        [DataMember]
        public ulong Size { get; set; }
    }
}
