/*
 * A list of VolumeImageSummaryInfo that DataContractSerializer writes as a collection; it adds no
 * behaviour to List.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Volume image summaries.
    /// </summary>
    [CollectionDataContract]
    public class VolumeImageSummaryInfoCollection : List<VolumeImageSummaryInfo>
    {
        public VolumeImageSummaryInfoCollection()
        {
        }

        /// <summary>
        /// A null items argument throws ArgumentNullException, as List does.
        /// </summary>
        public VolumeImageSummaryInfoCollection(IEnumerable<VolumeImageSummaryInfo> items)
            : base(items)
        {
        }
    }
}
