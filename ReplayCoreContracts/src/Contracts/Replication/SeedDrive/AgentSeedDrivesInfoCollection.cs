/*
 * Gives a list of per-machine seed drive entries its own collection contract name;
 * SeedDriveSummary holds its entries in this type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [CollectionDataContract(Name = "agentSeedDrivesInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSeedDrivesInfoCollection : List<AgentSeedDriveInfo>
    {
        public AgentSeedDrivesInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; a null sequence throws.
        /// </summary>
        public AgentSeedDrivesInfoCollection(IEnumerable<AgentSeedDriveInfo> items)
            : base(items)
        {
        }

    }
}
