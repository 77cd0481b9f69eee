/*
 * Payload shared by the repository optimization started, succeeded, failed and canceled events; it
 * adds no fields and forwards ID and name to the base.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryOptimizationJobEventDetailsInfo : RepositoryEventDetailsInfo
    {
        public RepositoryOptimizationJobEventDetailsInfo()
        {
        }

        public RepositoryOptimizationJobEventDetailsInfo(Guid repositoryId, string repositoryName)
            : base(repositoryId, repositoryName)
        {
        }
    }
}
