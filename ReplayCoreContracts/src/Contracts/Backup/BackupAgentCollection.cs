/*
 * Serializes a list of BackupAgent as one named collection contract; the first constructor starts
 * it empty and the second copies the given items into it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// The machines of an archive manifest.
    /// </summary>
    [Serializable]
    [CollectionDataContract(Name = "backupAgentCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupAgentCollection : List<BackupAgent>
    {
        public BackupAgentCollection()
        {
        }

        public BackupAgentCollection(IEnumerable<BackupAgent> items)
            : base(items)
        {
        }
    }
}
