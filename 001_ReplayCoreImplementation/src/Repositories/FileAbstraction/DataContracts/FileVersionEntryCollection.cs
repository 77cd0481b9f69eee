using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [CollectionDataContract(Name = "fileVersionEntries", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionEntryCollection : Collection<FileVersionEntry>, IDisposable
    {
        public FileVersionEntryCollection()
        {
        }

        public FileVersionEntryCollection(IEnumerable<FileVersionEntry> entries)
            : base(entries.ToList())
        {
        }

        /// <summary>
        /// Releases the entries that hold resources and empties the collection (a cache's copy of
        /// a file's versions that is given up).
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in this.OfType<IDisposable>().ToList())
            {
                entry.Dispose();
            }

            Clear();
        }
    }
}
