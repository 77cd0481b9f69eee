/*
 * A list of RollbackDisk that serializes as the rollbackDiskCollection contract; the second
 * constructor copies the items given, so later changes to the source do not show here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "rollbackDiskCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackDiskCollection : List<RollbackDisk>
    {
        public RollbackDiskCollection() { }

        public RollbackDiskCollection(IEnumerable<RollbackDisk> collection) : base(collection) { }
    }
}
