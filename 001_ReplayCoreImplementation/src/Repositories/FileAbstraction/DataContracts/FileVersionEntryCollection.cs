using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [CollectionDataContract(Name = "fileVersionEntries", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionEntryCollection : Collection<FileVersionEntry>
    {
        public FileVersionEntryCollection()
        {
        }

        public FileVersionEntryCollection(IEnumerable<FileVersionEntry> entries)
            : base(entries.ToList())
        {
        }
    }
}
