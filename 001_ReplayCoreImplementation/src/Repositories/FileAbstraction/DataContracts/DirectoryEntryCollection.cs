/*
 * Directory entries as a list that data contract serialization writes under the collection name
 * directoryEntries.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [CollectionDataContract(Name = "directoryEntries", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class DirectoryEntryCollection : Collection<DirectoryEntry>
    {
    }
}
