/*
 * A VSS writer left out of a backup, identified by its Id with a display name, and compared by
 * that Id alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Transfer
{
    [DataContract(Name = "excludedWriter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExcludedWriter
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Name takes no part: two writers with equal Ids but different names are equal, so a set
        /// or Distinct keeps only one of them; null or another type is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ExcludedWriter;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
