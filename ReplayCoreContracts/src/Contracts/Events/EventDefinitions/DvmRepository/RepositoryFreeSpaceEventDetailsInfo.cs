/*
 * Repository details extended with a used-space percentage, serving as the payload of the
 * almost-full warning event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// How full a repository is, in percent of its capacity.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryFreeSpaceEventDetailsInfo : RepositoryEventDetailsInfo
    {
        public RepositoryFreeSpaceEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores usedSpacePercentage unchecked, so values outside 0 to 100 pass through unchanged.
        /// </summary>
        public RepositoryFreeSpaceEventDetailsInfo(Guid repositoryId, string repositoryName, double usedSpacePercentage)
            : base(repositoryId, repositoryName)
        {
            UsedSpacePercentage = usedSpacePercentage;
        }

        [DataMember]
        public double UsedSpacePercentage { get; set; }
    }
}
