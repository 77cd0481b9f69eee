using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    /// <summary>
    /// The details of a transfer event: the machine, its volumes and what kind of transfer it is.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class TransferEventDetailsInfo : EventDetailsInfo
    {
        public TransferEventDetailsInfo()
        {
        }

        /// <summary>
        /// A copy of other's transfer details, for the details types derived from this one.
        /// </summary>
        protected TransferEventDetailsInfo(TransferEventDetailsInfo other)
        {
            if (other == null)
            {
                return;
            }

            base.AgentIds = other.AgentIdsCollection;
            AgentDisplayName = other.AgentDisplayName;
            RepositoryId = other.RepositoryId;
            JobId = other.JobId;
            ErrorDetails = other.ErrorDetails;
            VolumeNames = other.VolumeNames;
            BaseImageSize = other.BaseImageSize;
            IncrementalImageSize = other.IncrementalImageSize;
            RequestType = other.RequestType;
            ImageType = other.ImageType;
            WithLogTruncationLabel = other.WithLogTruncationLabel;
        }

        /// <summary>
        /// The machines of the transfer. Callers may give any sequence of ids; it is kept in the
        /// base collection, which is what is serialized.
        /// </summary>
        public new IEnumerable<Guid> AgentIds
        {
            get { return base.AgentIds; }
            set { base.AgentIds = value == null ? null : new Replay.Core.Contracts.Agents.AgentIdsCollection(value); }
        }

        private Replay.Core.Contracts.Agents.AgentIdsCollection AgentIdsCollection => base.AgentIds;

        [DataMember]
        public string VolumeNames { get; set; }

        [DataMember]
        public ulong BaseImageSize { get; set; }

        [DataMember]
        public ulong IncrementalImageSize { get; set; }

        [DataMember]
        public string RequestType { get; set; }

        [DataMember]
        public string ImageType { get; set; }

        [DataMember]
        public string WithLogTruncationLabel { get; set; }
    }
}
